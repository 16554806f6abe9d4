/*
 * Keeps a per-series DateTime marking where the next change query should start, and saves the
 * whole map as JSON at the configured path after every update. The constructor loads any existing
 * file, so the state survives restarts.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RenleLio.Aquarius.DataSync.Config;

namespace RenleLio.Aquarius.DataSync
{
    public class ChangesSince
    {
        private string? statePath;

        private Dictionary<Guid, DateTime> state { get; set; } = new Dictionary<Guid, DateTime>();

        public ChangesSince(IOptions<AquariusConfiguration> aqConfig)
        {
            statePath = aqConfig.Value.ChangesSinceStatePath;
            Load();
        }

        public DateTime GetChangesSince(Guid timeSeriesUniqueId)
        {
            // A series seen for the first time starts 24 hours before now, and that default is
            // saved at once.
            if (!state.ContainsKey(timeSeriesUniqueId)) UpdateNextChangesSince(timeSeriesUniqueId, DateTime.UtcNow.AddHours(-24));

            return state[timeSeriesUniqueId];
        }

        public void UpdateNextChangesSince(Guid timeSeriesUniqueId, DateTime nextChangesSinceToken)
        {
            state[timeSeriesUniqueId] = nextChangesSinceToken;
            Save();
        }

        public void Load()
        {
            if (!File.Exists(statePath)) return;

            // A missing file or a null path leaves the empty map in place.
            state = JsonConvert.DeserializeObject<Dictionary<Guid, DateTime>>(File.ReadAllText(statePath!))!;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(statePath)) return;

            var jsonSerializerSettings = new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };

            File.WriteAllText(statePath, JsonConvert.SerializeObject(state, jsonSerializerSettings));
        }
    }
}
