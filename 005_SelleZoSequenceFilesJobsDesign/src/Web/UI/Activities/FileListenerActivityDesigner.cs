/*
 * Supplies the designer for a job listener activity that accepts only file listener commands. When
 * the base job definition comes back without a trigger, it fills in a default start trigger.
 */
using SelleZo.Sequence.Files.Jobs.ObjectModel;
using SelleZo.Sequence.Jobs;
using SelleZo.Sequence.Jobs.Design.Web;
using SelleZo.Sequence.Jobs.ObjectModel;
using System;

namespace SelleZo.Sequence.Files.Jobs.Design.Web.UI.Activities
{
    /// <summary>
    /// Represents a file listener activity in a task.
    /// </summary>
    public class FileListenerActivityDesigner : JobListenerActivityDesigner
    {
        private static readonly Type[] allowedTypes = new Type[] {
          typeof(FileListenerCommand) };
        /// <summary>
        /// Provides references to job commands.
        /// </summary>
        public override Type[] Commands
        {
            get { return allowedTypes; }
        }

        /// <summary>
        /// Overridden to provide default job definition.
        /// </summary>
        public override JobDefinition CreateJobDefinition()
        {
            var definition = base.CreateJobDefinition();
            // Only a definition that lacks a trigger gets these defaults; an existing trigger and
            // its execution time limit are left as they are.
            if (definition.Trigger == null)
            {
                // The boundaries span the whole DateTime range, so the trigger has no effective
                // start or end window; only the 15-minute delay narrows it.
                definition.Trigger = new StartTrigger()
                {
                    EndBoundary = DateTime.MaxValue,
                    StartBoundary = DateTime.MinValue,
                    Delay = TimeSpan.FromMinutes(15)
                };
                definition.Trigger.Repetition = new RepetitionPattern();
                definition.ExecutionTimeLimit = TimeSpan.FromMinutes(30);
            }
            return definition;
        }
    }
}
