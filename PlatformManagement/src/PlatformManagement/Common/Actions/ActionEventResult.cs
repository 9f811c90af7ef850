using System;
using PlatformManagement.Common.EventRecorder;

namespace PlatformManagement.Common.Actions
{
    /// <summary>
    /// The outcome of an action on a node of the target tree.
    /// </summary>
    public class ActionEventResult
    {
        public string Name { get; set; }

        public DateTime Timestamp { get; set; }

        public EventResultHint ResultHint { get; set; }

        public string ComponentPath { get; set; }

        public string Description { get; set; }

        public string CustomResult { get; set; }
    }
}
