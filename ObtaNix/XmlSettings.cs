/*
 * Keeps the application's settings as one options struct, serialized by XmlSerializer into
 * ObtaNix.config. The first Instance access loads the file, or writes it when missing, then fills
 * in absent or out-of-range values and prunes expired recently-watched entries. Callers change
 * Options in place and call SaveSettings. The program-list helpers save by themselves, except
 * RemoveMyProgram. Load and save errors are swallowed, so an unreadable file falls back to
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ObtaNix
{
    /// <summary>
    /// Process-wide settings singleton stored as XML under the roaming AppData obtanix folder.
    /// </summary>
    public class XmlSettings
    {
        /// <summary>
        /// Snapshot of one guide entry. The list helpers treat entries as equal when ChannelID,
        /// ProgName and ProgStart all match. ClearProgs reads RegHours as a whole number of hours.
        /// </summary>
        [Serializable]
        public class EpgSerialized
        {
            public string ChannelID { get; set; }
            public string ChannelName { get; set; }
            public string Protected { get; set; }
            public string RegHours { get; set; }
            public string ProgName { get; set; }
            public string ProgDescription { get; set; }
            public DateTime ProgStart { get; set; }
            public DateTime ProgEnd { get; set; }
            public DateTime CurrentPosition { get; set; }
        }

        [Serializable]
        public class EQInfo
        {
            public Boolean IsActive;
            public string EqPreset;
            public double PreAmp;
            public double[] Eq;
        }

        /// <summary>
        /// Because this is a struct, code must change it through Instance.Options.Field; changing a
        /// local copy leaves the settings untouched. XmlSerializer writes its public fields.
        /// </summary>
        [Serializable]
        public struct options
        {
            public EpgSerialized LastPlayed;
            public List<EpgSerialized> LastPrograms;
            public List<EpgSerialized> MyPrograms;
            /// <summary>
            /// Caps for the two program lists. A zero after loading is replaced with 10 and 100.
            /// </summary>
            public int LAST_PROGS_MAX_NUM;
            public int MY_PROGS_MAX_NUM;
            /// <summary>
            /// Kept within MIN_BUFFER_SIZE..MAX_BUFFER_SIZE (500..10000); any other value becomes
            /// 2000 at startup.
            /// </summary>
            public int BufferSize;
            public string UserName;
            public string UserPassword;
            public int Volume;
            public string Categories;
            public string AudioTracks;
            public string SubTitles;
            public string Ratios;
			public int Width;
			public int Height;
			public Boolean IsMaximazed;
			public int ChannelsSplitterPosition;
			public int EpgSplitterPosition;
			public int VideoSplitterPosition;
			public double Delta_Font_Channels;
			public double Delta_Font_Epg;
			public List<string> SearchItems;
			public EQInfo EQ;
            public bool IsDarkTheme;
        }

        /// <summary>
        /// volatile plus syncRoot support the double-checked lock in Instance.
        /// </summary>
        private static volatile XmlSettings instance;
        private static object syncRoot = new object();

        public options Options;
        private string _filename = "ObtaNix.config";
        private string _filepath;
        private int MIN_BUFFER_SIZE = 500;
        private int MAX_BUFFER_SIZE = 10000;

        /// <summary>
        /// Resets only volume, categories, window size and splitter positions, then writes the
        /// file. Other fields keep what they held, which after a failed load are struct defaults.
        /// </summary>
        private void MakeNewFile()
        {
            Options.Volume = 50;
            Options.Categories = "1,2";
            Options.Width = 0;
            Options.Height = 0;
            Options.IsMaximazed = false;
            Options.ChannelsSplitterPosition = 0;
            Options.EpgSplitterPosition = 0;
            Options.VideoSplitterPosition = 0;
            this.SaveSettings();
        }

        /// <summary>
        /// The path must be set before loading or saving. The fallbacks below run after loading, so
        /// they also repair values a file left out.
        /// </summary>
        private XmlSettings()
        {
            InitPath();
            Options = new options();
            if (File.Exists(_filepath))
            {
                if (!LoadSettings())
                    MakeNewFile();
            }
            else
            {
                // With no file yet, the all-default struct is written first. The Categories branch
                // below then saves again with the filled-in values.
                SaveSettings();
            }
            if (Options.SearchItems == null) Options.SearchItems = new List<string>();
            if (Options.LastPlayed==null) Options.LastPlayed=new EpgSerialized();
            // Zero means the element was absent, since XmlSerializer leaves a missing int at 0.
            if (Options.LAST_PROGS_MAX_NUM == 0) Options.LAST_PROGS_MAX_NUM = 10;
            if (Options.MY_PROGS_MAX_NUM == 0) Options.MY_PROGS_MAX_NUM = 100;
            if (Options.BufferSize < MIN_BUFFER_SIZE || Options.BufferSize > MAX_BUFFER_SIZE)
                Options.BufferSize = 2000;
            // Empty Categories marks a fresh file or a failed load, so the layout defaults are
            // applied and saved. This save happens before EQ is filled, so the equalizer defaults
            // reach disk only on a later save.
            if (Options.Categories == null || Options.Categories == "")
            {
                Options.Volume = 50;
                Options.Categories = "1,2";
                Options.Width = 0;
                Options.Height = 0;
                Options.IsMaximazed = false;
                Options.ChannelsSplitterPosition = 0;
                Options.EpgSplitterPosition = 0;
                Options.VideoSplitterPosition = 0;
                this.SaveSettings();
            }
            if (Options.EQ == null)
            {
                Options.EQ = new EQInfo();
                Options.EQ.IsActive = false;
                Options.EQ.EqPreset = "Вручную";
                Options.EQ.PreAmp = 12d; //-20..20
                Options.EQ.Eq = new double[] { 7, 3, 2, 0, 0, 0, 0, 1, 3, 4 }; //10 elements, -20..20
            }

            // Only LastPrograms is pruned; MyPrograms keeps every entry.
            this.ClearProgs(Options.LastPrograms);
        }

        /// <summary>
        /// Removes entries whose ProgStart is more than RegHours hours before now. For example,
        /// RegHours "24" drops a program that started 25 hours ago. Non-numeric, zero or negative
        /// RegHours keeps the entry. Removals go through a second list because removing while
        /// enumerating throws. The file is saved only when something was removed.
        /// </summary>
        private void ClearProgs(List<EpgSerialized> Data)
        {
            if (Data == null) return;
            var deleteItems = new List<EpgSerialized>();
            foreach (var epg in Data)
            {
                var h = 0;
                int.TryParse(epg.RegHours, out h);
                if (h > 0)
                {
                    if (epg.ProgStart < DateTime.Now.AddHours(-h))
                    {
                        deleteItems.Add(epg);
                    }
                }
            }
            foreach (var item in deleteItems)
            {
                Data.Remove(item);
            }
            if (deleteItems.Count > 0) this.SaveSettings();
        }

        /// <summary>
        /// Only builds the path; SaveSettings creates the folder. A missing folder makes
        /// File.Exists false, so the constructor saves.
        /// </summary>
        private void InitPath()
        {
            _filepath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            _filepath = Path.Combine(_filepath, "obtanix");
            _filepath = Path.Combine(_filepath, _filename);
        }

        /// <summary>
        /// The unlocked check skips locking once the instance exists. The locked check stops two
        /// threads from both constructing it. Construction does file I/O on the first caller's
        /// thread.
        /// </summary>
        public static XmlSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new XmlSettings();
                    }
                }
                return instance;
            }
        }
        
        /// <summary>
        /// Returns false and changes nothing when a matching entry exists. The first entry is
        /// dropped only when Count already exceeds MY_PROGS_MAX_NUM before the add. With 100, a
        /// list of 100 grows to 101, and from then on it stays at 101.
        /// </summary>
        public bool AddMyProgram(EpgSerialized Epg)
        {
            if (Options.MyPrograms == null)
                Options.MyPrograms = new List<EpgSerialized>();
            //check duplicates
            if (Options.MyPrograms.Where(e => e.ChannelID == Epg.ChannelID && e.ProgName == Epg.ProgName && e.ProgStart == Epg.ProgStart).FirstOrDefault() != null)
            {
                return false;
            }
            if (Options.MyPrograms.Count > Options.MY_PROGS_MAX_NUM)
            {
                Options.MyPrograms.RemoveAt(0);
            }
            Options.MyPrograms.Add(Epg);
            SaveSettings();
            return true;
        }

        /// <summary>
        /// A matching entry is removed and the new one appended, so a rewatched program moves to
        /// the end. Trimming happens after the add, so the list holds at most LAST_PROGS_MAX_NUM
        /// entries, for example 10. Always saves and returns true.
        /// </summary>
        public bool AddLastProgram(EpgSerialized Epg)
        {
            if (Options.LastPrograms == null)
                Options.LastPrograms = new List<EpgSerialized>();
            //check duplicates
            var d = Options.LastPrograms.Where(e => e.ChannelID == Epg.ChannelID && e.ProgName == Epg.ProgName && e.ProgStart == Epg.ProgStart).FirstOrDefault();
            if (d != null)
            {
                Options.LastPrograms.Remove(d);
            }
            Options.LastPrograms.Add(Epg);
            if (Options.LastPrograms.Count > Options.LAST_PROGS_MAX_NUM)
            {
                Options.LastPrograms.RemoveAt(0);
            }
            SaveSettings();
            return true;
        }

        /// <summary>
        /// Removes the first match but does not save. Persisting the removal needs a separate
        /// SaveSettings call.
        /// </summary>
        public void RemoveMyProgram(EpgSerialized Epg)
        {
            if (Options.MyPrograms == null)
                return;
            var d = Options.MyPrograms.Where(e => e.ChannelID == Epg.ChannelID && e.ProgName == Epg.ProgName && e.ProgStart == Epg.ProgStart).FirstOrDefault();
            if (d == null)
            {
                return;
            }
            Options.MyPrograms.Remove(d);
        }

        /// <summary>
        /// Overwrites the whole file, making the obtanix folder first when it is missing; any write
        /// error is swallowed.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filepath));
                // Options.GetType() is the boxed options type, matching typeof(options) used when
                // loading.
                XmlSerializer mySerializer = new XmlSerializer(Options.GetType());
                using (StreamWriter myWriter = new StreamWriter(_filepath))
                {
                    mySerializer.Serialize(myWriter, Options);
                    myWriter.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public bool LoadSettings()
        {
            return LoadSettings(_filepath);
        }

        /// <summary>
        /// FileMode.Open needs an existing file. Any failure, including XML that does not fit
        /// options, returns false and leaves Options unchanged, because it is assigned only after
        /// Deserialize succeeds.
        /// </summary>
        private bool LoadSettings(string filePath)
        {
            bool ret = false;
            try
            {
                XmlSerializer mySerializer = new XmlSerializer(typeof(options));
                using (FileStream myFileStream = new FileStream(filePath, FileMode.Open))
                {
                    this.Options = (options) mySerializer.Deserialize(myFileStream);
                    myFileStream.Close();
                }
                ret = true;
            }
            catch (Exception ex)
            {
            }
            return ret;
        }
    }
}
