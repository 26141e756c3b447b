/*
 * Stand-in for NAudio.Wasapi's Windows audio endpoints (NAudio.CoreAudioApi) where Windows isn't.
 * The endpoints come from the JSON file that the AUDIO_ENDPOINTS_FILE setting names: each one's
 * id, names, state and properties, and which one is the default. After a client registers, the
 * file is read again four times a second, and each change is told to the client as Windows tells
 * it: endpoints added, removed or changing state, and a new default. So a user plugs, unplugs and
 * switches devices by editing the file. Without the file there are no endpoints.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;

        public PropertyKey(Guid formatId, int propertyId)
        {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }

    public class PropertyStoreProperty
    {
        internal PropertyStoreProperty(object value) => Value = value;

        public object Value { get; }
    }

    public class PropertyStore
    {
        private readonly Dictionary<PropertyKey, object> _values = new();

        /// <summary>Keys are written as Windows writes them: "{format guid},property id".</summary>
        internal PropertyStore(Dictionary<string, string>? values)
        {
            foreach (var (key, value) in values ?? new())
            {
                var comma = key.LastIndexOf(',');
                // Every value is kept as a string, while NAudio gives each property's value in its
                // own type.
                _values[new PropertyKey(Guid.Parse(key[..comma]), int.Parse(key[(comma + 1)..]))] = value;
            }
        }

        public bool Contains(PropertyKey key) => _values.ContainsKey(key);

        public PropertyStoreProperty this[PropertyKey key] => new(_values[key]);
    }

    public class MMDevice
    {
        internal MMDevice(EndpointEntry entry)
        {
            ID = entry.Id;
            InstanceId = entry.InstanceId;
            FriendlyName = entry.FriendlyName;
            DeviceFriendlyName = entry.DeviceFriendlyName;
            State = entry.State;
            Properties = new PropertyStore(entry.Properties);
        }

        public string ID { get; }
        public string InstanceId { get; }
        public string FriendlyName { get; }
        public string DeviceFriendlyName { get; }
        public DeviceState State { get; }
        public PropertyStore Properties { get; }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(IEnumerable<MMDevice> devices) => _devices = devices.ToList();

        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly string? _path = Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS_FILE");
        private readonly List<IMMNotificationClient> _clients = new();
        private Timer? _watch;
        private EndpointFile _seen = new();

        public MMDeviceEnumerator()
        {
        }

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            // The data flow is ignored, so render and capture give the same endpoints here. In
            // NAudio, Windows lists only the endpoints of the flow asked for.
            return new MMDeviceCollection(Read().Endpoints.Where(e => (e.State & dwStateMask) != 0).Select(e => new MMDevice(e)));
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var file = Read();
            // Data flow and role are ignored and the file's single default is returned, while
            // Windows keeps a default for each flow and role.
            var entry = file.Endpoints.FirstOrDefault(e => e.Id == file.Default)
                        ?? throw new InvalidOperationException("No default audio endpoint.");
            return new MMDevice(entry);
        }

        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (_clients)
            {
                _clients.Add(client);
                _seen = Read();
                _watch ??= new Timer(_ => Compare(), null, 250, 250);
            }

            return 0;
        }

        public void Dispose()
        {
            _watch?.Dispose();
        }

        private EndpointFile Read()
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<EndpointFile>(File.ReadAllText(_path), Options) ?? new()
                : new();
        }

        private void Compare()
        {
            lock (_clients)
            {
                EndpointFile now;
                try
                {
                    now = Read();
                }
                catch (Exception e) when (e is IOException or JsonException)
                {
                    // The file is being written: the next tick reads it whole.
                    return;
                }

                var before = _seen.Endpoints.ToDictionary(e => e.Id);
                var after = now.Endpoints.ToDictionary(e => e.Id);
                var oldDefault = _seen.Default;
                _seen = now;
                foreach (var client in _clients)
                {
                    foreach (var (id, entry) in after)
                    {
                        if (!before.TryGetValue(id, out var old))
                            client.OnDeviceAdded(id);
                        else if (old.State != entry.State)
                            client.OnDeviceStateChanged(id, entry.State);
                    }

                    foreach (var id in before.Keys.Except(after.Keys))
                        client.OnDeviceRemoved(id);

                    if (now.Default is not null && now.Default != oldDefault)
                        client.OnDefaultDeviceChanged(DataFlow.Render, Role.Multimedia, now.Default);
                }
            }
        }
    }

    internal class EndpointFile
    {
        public string? Default { get; set; }
        public List<EndpointEntry> Endpoints { get; set; } = new();
    }

    internal class EndpointEntry
    {
        public string Id { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string DeviceFriendlyName { get; set; } = "";
        public DeviceState State { get; set; }
        public Dictionary<string, string>? Properties { get; set; }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}
