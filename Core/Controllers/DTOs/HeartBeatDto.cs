/*
 * Terminal status report: the terminal id, idle state, interactive user, and a list of jobs with
 * their ids, users, status and dates.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs
{
    public class HeartBeatDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("status")]
        public StatusDto Status { get; set; }

        public class StatusDto
        {
            /// <summary>
            /// Nullable, so an omitted field stays null and can be told apart from an explicit
            /// false.
            /// </summary>
            [JsonProperty("idle")]
            public bool? Idle { get; set; }

            [JsonProperty("interactiveUserId")]
            public int? InteractiveUserId { get; set; }

            [JsonProperty("jobs")]
            public List<JobDto> Jobs { get; set; }
        }

        public class JobDto
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("userId")]
            public int? UserId { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            /// <summary>
            /// Start and end dates stay as raw strings and are not parsed here.
            /// </summary>
            [JsonProperty("startDate")]
            public string StartDate { get; set; }

            [JsonProperty("endDate")]
            public string EndDate { get; set; }
        }
    }
}
