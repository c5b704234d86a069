/*
 * Reads console lines on a background thread and hands each one to
 * Global.ConsoleCommandsManager.ExecuteCommand, until Stop is called, the input ends or the
 * application quits.
 */
namespace BelnoFen.GameEngine.Common.Utils
{
    using System;
    using System.IO;
    using System.Threading;

    public class ConsoleListener
    {
        private readonly TextReader input;

        private volatile bool isStopped;

        /// <summary>
        /// Starts listening at once; input defaults to the console's standard input.
        /// </summary>
        public ConsoleListener(TextReader input = null)
        {
            this.input = input ?? Console.In;
            new Thread(this.Listen) { IsBackground = true, Name = "Console listener" }.Start();
        }

        public void Stop()
        {
            this.isStopped = true;
        }

        private void Listen()
        {
            while (!this.isStopped && !Global.IsQuit)
            {
                string line;
                try
                {
                    line = this.input.ReadLine();
                }
                catch (Exception ex)
                {
                    Global.Logger.WriteException(ex, "Console listener stopped");
                    return;
                }

                if (line == null)
                {
                    return;
                }

                if (!this.isStopped)
                {
                    Global.ConsoleCommandsManager.ExecuteCommand(line, null);
                }
            }
        }
    }
}
