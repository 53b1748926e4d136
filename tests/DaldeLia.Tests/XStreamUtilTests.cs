/*
 * Tests XStreamUtil by saving a populated object to a temp file and loading it back, checking each
 * member and the raw file text, and by requiring that loading a nonexistent path throws
 * FileNotFoundException.
 */
using System;
using System.IO;
using Xunit;

namespace DaldeLia.Tests
{
    public class XStreamUtilTests
    {
        /// <summary>
        /// Mixes fields and a property, a date, an enum, an array and a string so one round trip
        /// covers each kind of member.
        /// </summary>
        private class Settings
        {
            public string Name;
            public int Count { get; set; }
            public DateTime Saved;
            public SettingsSource Source;
            public string[] Servers;
            /// <summary>
            /// Stays null, so the file must omit it and loading must leave it null.
            /// </summary>
            public string Missing;
        }

        [Fact]
        public void SaveThenLoadRestoresTheObject()
        {
            var file = Path.GetTempFileName();
            var util = new XStreamUtil<Settings>();
            // Sets the root element name the file is asserted to start with.
            util.AddAlias(new XStreamAlias<Settings>("Settings"));
            util.AddConverter(new XStreamEnumConverter<SettingsSource>());
            var saved = new Settings { Name = "mirror", Count = 42, Saved = new DateTime(2024, 5, 6, 7, 8, 9), Source = SettingsSource.INSTALL, Servers = new[] { "a", "b" }, Missing = null };

            util.Save(saved, file);
            var loaded = util.Load(file);

            Assert.StartsWith("<Settings>", File.ReadAllText(file));
            Assert.DoesNotContain("Missing", File.ReadAllText(file));
            Assert.Equal("mirror", loaded.Name);
            Assert.Equal(42, loaded.Count);
            Assert.Equal(saved.Saved, loaded.Saved);
            Assert.Equal(SettingsSource.INSTALL, loaded.Source);
            Assert.Equal(new[] { "a", "b" }, loaded.Servers);
            Assert.Null(loaded.Missing);
        }

        [Fact]
        public void LoadOfAMissingFileThrows()
        {
            // A fresh GUID name makes sure the path does not exist.
            Assert.Throws<FileNotFoundException>(() => new XStreamUtil<Settings>().Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
        }
    }
}
