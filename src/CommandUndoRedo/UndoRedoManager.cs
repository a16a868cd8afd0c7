/*
 * Keeps one static command history with a cursor: entries below position are done, and the rest
 * are undone and waiting for Redo.
 */
using System.Collections.Generic;

namespace CommandUndoRedo
{
    public static class UndoRedoManager
    {
        static readonly List<ICommand> commands = new List<ICommand>();
        static int position;

        // Records a command already done; any redo history is dropped.
        public static void Insert(ICommand command)
        {
            commands.RemoveRange(position, commands.Count - position);
            commands.Add(command);
            position++;
        }

        public static void Undo()
        {
            if (position == 0) return;
            // Decrementing first undoes the newest done command; at position 0, Undo does nothing.
            commands[--position].UnExecute();
        }

        public static void Redo()
        {
            if (position == commands.Count) return;
            commands[position++].Execute();
        }
    }
}
