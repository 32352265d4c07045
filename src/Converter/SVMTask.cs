/*
 * Maps a JSON task's snake_case keys task_id, task_type and data onto properties for
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace IntunePlugin.Converter
{
    using System;

    public class SVMTask
    {
        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("task_type")]
        public string TaskType { get; set; }

        [JsonProperty("data")]
        public SvmData SvmData { get; set; }
    }
}
