/*
 * Contract for undo/redo commands: Execute applies the action and UnExecute reverses it.
 */
namespace CommandUndoRedo
{
    public interface ICommand
    {
        void Execute();

        void UnExecute();
    }
}
