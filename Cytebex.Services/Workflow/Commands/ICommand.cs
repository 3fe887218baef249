namespace Cytebex.Services.Workflow.Commands
{
    /// <summary>
    /// Command interface which all commands inherit from.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Gets or sets the command intstruction.
        /// </summary>
        string Instruction { get; set; }
    }
}
