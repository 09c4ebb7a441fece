/*
 * UpdateWorkflow with DirectoryUpdate: a failing start or validate puts the previous folder back
 * (or removes a first install), and the failed step's error is the one that propagates, even when
 * the rollback itself fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TelriTro.Desktop.Tests
{
    public class UpdateWorkflowTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "telritro-workflow-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Each folder gets a version.txt marker, so the test can tell which copy ends up at the
        /// target.
        /// </summary>
        private string Folder(string name, string content)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "version.txt"), content);
            return path;
        }

        [Theory]
        [InlineData("start", true)]
        [InlineData("validate", false)]
        public void FailingStepRestoresThePreviousFolder(string failing, bool hadPrevious)
        {
            // In the first-install case the target path is only named, never created.
            string target = hadPrevious ? Folder("app", "old") : Path.Combine(root, "app");
            // The backup path is under root, so Dispose cleans it up along with everything else.
            DirectoryUpdate update = new DirectoryUpdate(target, Folder("stage", "new"), Path.Combine(root, "backup", "app"));
            List<string> steps = new List<string>();
            // Names are recorded before the throw, so steps keeps the order in which Run called
            // each step, including the failing one.
            Action<string> step = name =>
            {
                steps.Add(name);
                if (name == failing) throw new IOException(name + " failed");
            };

            // steps.Add also serves as Run's log, so log messages land in the same list after the
            // step names.
            IOException error = Assert.Throws<IOException>(() => UpdateWorkflow.Run(
                () => step("stop"), () => { step("replace"); update.Apply(); }, () => step("start"),
                () => step("validate"), update.Restore, steps.Add));

            Assert.Equal(failing + " failed", error.Message);
            // steps[1] being "replace" shows stop ran first and replace second.
            Assert.Equal("replace", steps[1]);
            // The final entry is Run's rollback message, so it is logged after the failed step.
            Assert.Equal("Rollback concluído.", steps[steps.Count - 1]);
            // Restore must leave Changed false, in the first-install case as well.
            Assert.False(update.Changed);
            if (hadPrevious) Assert.Equal("old", File.ReadAllText(Path.Combine(target, "version.txt")));
            else Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void FailingRollbackIsLoggedAndTheStepErrorPropagates()
        {
            List<string> log = new List<string>();
            // Only validate and the rollback throw, and the expected exception is the
            // TimeoutException from validate, not the rollback's IOException.
            TimeoutException error = Assert.Throws<TimeoutException>(() => UpdateWorkflow.Run(
                () => { }, () => { }, () => { }, () => { throw new TimeoutException("no answer"); },
                () => { throw new IOException("locked"); }, log.Add));
            Assert.Equal("no answer", error.Message);
            // The rollback failure is logged as the second entry, with the rollback exception's
            // message appended.
            Assert.Equal("Rollback falhou: locked", log[1]);
        }
    }
}
