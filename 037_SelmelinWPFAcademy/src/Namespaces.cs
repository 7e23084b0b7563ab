// Namespaces that the program's files import and that hold nothing they use.
namespace Selmelin.WPF.Academy.ViewModels.Academy.Reading.Phases { }
namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Utils { }
namespace Selmelin.WPF.Common.ViewModelBase { }
namespace Selmelin.WPF.Common.Services.Interfaces { }
