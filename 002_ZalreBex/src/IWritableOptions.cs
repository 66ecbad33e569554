/*
 * Lets settings be read through the options system and also changed and saved back to disk.
 * WritableOptions.Update loads the whole JSON settings file and binds the configured section to T.
 * It then applies the caller's change and writes back only the properties whose serialized value
 * changed. Finally it reloads the configuration root, so readers of Value see the new values.
 */
namespace ZalreBex
{
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;

    /// <summary>
    /// Adds Update to IOptionsSnapshot. T needs a public parameterless constructor so a section can
    /// be bound to it.
    /// </summary>
    public interface IWritableOptions<out T> : IOptionsSnapshot<T> where T : class, new()
    {
        void Update(Action<T> applyChanges);
    }
}

namespace ZalreBex
{
    using System.IO;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;

    /// <summary>
    /// Reads the options as bound now, and writes a change back into its section of the settings
    /// file.
    /// </summary>
    public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
    {
        private readonly IOptionsMonitor<T> _options;
        private readonly Microsoft.Extensions.Configuration.IConfigurationRoot _configuration;
        private readonly string _section;
        private readonly string _file;

        public WritableOptions(IOptionsMonitor<T> options, Microsoft.Extensions.Configuration.IConfigurationRoot configuration, string section, string file)
        {
            _options = options;
            _configuration = configuration;
            _section = section;
            _file = file;
        }

        /// <summary>
        /// Reads CurrentValue from the monitor on every access, so it reflects the latest
        /// configuration reload.
        /// </summary>
        public T Value => _options.CurrentValue;

        public T Get(string name) => _options.Get(name);

        public void Update(Action<T> applyChanges)
        {
            var jObject = JObject.Parse(File.ReadAllText(_file));
            // A missing section starts as an empty object, so T's defaults apply and the section
            // is created when the file is written.
            var section = jObject[_section] as JObject ?? new JObject();
            var sectionObject = section.ToObject<T>();
            // The before-snapshot is taken from the bound object, so unchanged defaults compare
            // equal and are not written. If the section holds {A: 1, B: "x"} and applyChanges sets
            // A to 2, only A is replaced and B keeps its original token.
            var before = JObject.FromObject(sectionObject);
            applyChanges(sectionObject);
            // Only the values the change touched are written, so the others keep their form in
            // the file (relative paths stay relative).
            foreach (var property in JObject.FromObject(sectionObject).Properties())
            {
                if (!JToken.DeepEquals(before[property.Name], property.Value))
                    section[property.Name] = property.Value;
            }
            jObject[_section] = section;
            // Rewrites the entire file with indented formatting, after the changed section has
            // been put back into the root object.
            File.WriteAllText(_file, JsonConvert.SerializeObject(jObject, Formatting.Indented));
            // The next read sees the change at once, not after the file watcher fires.
            _configuration?.Reload();
        }
    }
}
