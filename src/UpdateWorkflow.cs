/*
 * The transactional step of an install: stop, replace, start and validate run in order, and a
 * failure in any of them runs the rollback before the original error is rethrown. DirectoryUpdate
 * swaps a staged folder into place and can put the previous folder back.
 */
using System;
using System.IO;

namespace TelriTro.Desktop
{
    internal static class UpdateWorkflow
    {
        /// <summary>
        /// A failing rollback is logged; the error of the failed step is the one that propagates.
        /// </summary>
        internal static void Run(Action stop, Action replace, Action start, Action validate, Action rollback, Action<string> log)
        {
            try
            {
                stop();
                replace();
                start();
                validate();
            }
            catch (Exception exception)
            {
                log("Falha: " + exception.Message + " Iniciando o rollback...");
                try
                {
                    rollback();
                    log("Rollback concluído.");
                }
                catch (Exception rollbackError)
                {
                    log("Rollback falhou: " + rollbackError.Message);
                }

                throw;
            }
        }
    }

    internal sealed class DirectoryUpdate
    {
        private readonly string target;
        private readonly string stage;
        private readonly string previous;
        private bool hadPrevious;

        internal DirectoryUpdate(string target, string stage, string previous)
        {
            this.target = target;
            this.stage = stage;
            this.previous = previous;
        }

        /// <summary>
        /// True once Apply has moved anything, so Restore has something to undo.
        /// </summary>
        internal bool Changed { get; private set; }

        /// <summary>
        /// Moves the current folder to previous, then the stage to the target.
        /// </summary>
        internal void Apply()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(previous));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (Directory.Exists(target))
            {
                Directory.Move(target, previous);
                hadPrevious = true;
                Changed = true;
            }

            Directory.Move(stage, target);
            Changed = true;
        }

        /// <summary>
        /// Removes the new folder and moves the previous one back; nothing happens before Apply.
        /// </summary>
        internal void Restore()
        {
            if (!Changed) return;
            if (Directory.Exists(target)) Directory.Delete(target, true);
            if (hadPrevious) Directory.Move(previous, target);
            Changed = false;
        }
    }
}
