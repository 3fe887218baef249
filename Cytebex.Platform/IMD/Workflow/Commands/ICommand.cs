/*
 * A workflow command carrying a settable instruction string.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public interface ICommand
    {
        string Instruction { get; set; }
    }
}
