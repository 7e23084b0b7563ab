/*
 * A three-value size choice whose default value is Small.
 */
namespace Selmelin.WPF.Common.Views.Shared.Controls;

public enum IconSize { Small, Medium, Large }
