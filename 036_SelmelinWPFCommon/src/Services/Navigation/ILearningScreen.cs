/*
 * A one-method contract for screens that can be told to stop learning.
 */
namespace Selmelin.WPF.Common.Services.Navigation;

public interface ILearningScreen
{
    void StopLearning();
}
