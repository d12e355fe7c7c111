/*
 * Keeps a bounded in-memory list of formatted log lines, and reads or rewrites the minimum log
 * level in the log4net config file in the data directory. Add, GetLog and Clear share that list
 * under one lock, and GetLog hands out a copy. The level methods parse the XML again on each call
 * and accept only DEBUG or INFO. Saving renames the current file to a .bak copy before writing the
 * new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using log4net;
using log4net.Core;

namespace synchronizer.Services
{
    public class LogService : ILogService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogService));
        private readonly IConfigService _configService;

        /// <summary>
        /// Oldest entry sits at index 0 and the newest at the end; Add caps the count using the
        /// logSize setting.
        /// </summary>
        private readonly List<String> _entries;

        public LogService(IConfigService configService)
        {
            _configService = configService;
            _entries = new List<String>();
        }

        public IEnumerable<String> GetLog()
        {
            // Returns a snapshot, so callers can enumerate it while Add keeps trimming and
            // appending on other threads.
            lock (this)
            {
                var list = new List<String>(_entries.Count);
                list.AddRange(_entries);
                return list;
            }
        }

        public void Add(String txt)
        {
            // Read on every call with a default of 100, so a changed setting applies on the next
            // Add. Example: with logSize 100 and 100 entries held, the loop drops the oldest one
            // and the append restores 100. If logSize is lowered to 50, the loop drops 51 entries
            // before the append.
            var logSize = _configService.get("logSize", 100);

            lock (this)
            {
                while (_entries.Count >= logSize)
                {
                    _entries.RemoveAt(0);
                }
                _entries.Add(txt);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _entries.Clear();
            }
        }

        public Level GetMinLogLevel()
        {
            var configuredLogLevel = readMinLogLevel();
            // Returns null when the file has no levelMin value or names a level other than DEBUG
            // or INFO, because GetAllLogLevels offers only those two.
            return GetAllLogLevels().FirstOrDefault(level => string.Equals(level.Name, configuredLogLevel));
        }


        public void SetMinLogLevel(string level)
        {
            var levelObject = GetAllLogLevels().FirstOrDefault(l => string.Equals(l.Name, level));
            if (levelObject == null)
            {
                throw new ArgumentException("Level " + level + " not available");
            }
            // The level must be registered in the repository and be one of the two supported
            // names; otherwise nothing is written.
            if (!levelObject.Name.Equals(Level.Debug.Name) && !levelObject.Name.Equals(Level.Info.Name))
            {
                throw new ArgumentException("Only DEBUG and INFO log levels are supported");
            }

            saveMinLogLevel(levelObject);
        }

        public IEnumerable<Level> GetAllLogLevels()
        {
            // get log levels without NOTSET or OFF
            // NOTSET is lowest -2147483648
            // OFF is highest 2147483647
            var logLevels = LogManager.GetRepository().LevelMap.AllLevels.Cast<Level>().Where(
                level => level.Value > 0 && (level.Name.Equals(Level.Debug.Name) || level.Name.Equals(Level.Info.Name))).ToList();

            // Sorted ascending by numeric value, so DEBUG comes before INFO.
            logLevels.Sort(delegate(Level l, Level r) { return l.Value - r.Value; });

            return logLevels;
        }

        private string getLogConfigFile()
        {
            var configFile = "config.Release.log4net";
            // DataDirectory comes from the current AppDomain's data; if it is unset, the cast
            // yields null and Path.Combine throws.
            var dataDir = AppDomain.CurrentDomain.GetData("DataDirectory");
            return Path.Combine((string)dataDir, configFile);
        }
        private string readMinLogLevel()
        {
            var document = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the config
            // file references.
            document.XmlResolver = null;
            document.Load(getLogConfigFile());

            // Takes the value attribute of the first appender filter levelMin element that has
            // one, or null if none does.
            return document.SelectNodes("/log4net/appender/filter/levelMin")
                .Cast<XmlNode>()
                .Where(node => node != null && node.Attributes != null)
                .Select(node => node.Attributes["value"])
                .Where(attr => attr != null)
                .Select(attr => attr.Value)
                .FirstOrDefault();
        }
        private void saveMinLogLevel(Level level)
        {
            // unfortunatealy we cannot change watcher directory appender while runnig
            // nor reloading appenders

            // so lets simply implement that
            var document = new XmlDocument();
            document.XmlResolver = null;

            var configFile = getLogConfigFile();
            document.Load(configFile);

            // Only the first levelMin element is updated: its value attribute is set or created,
            // then the loop breaks. An element without an attribute collection is logged and
            // aborts before any file is touched. If no levelMin element exists, the file is still
            // rewritten unchanged.
            foreach (XmlNode node in document.SelectNodes("/log4net/appender/filter/levelMin"))
            {
                if (node.Attributes != null)
                {
                    var attr = node.Attributes["value"];
                    if (attr != null)
                    {
                        attr.Value = level.Name;
                    }
                    else
                    {
                        var valueAttribute = document.CreateAttribute("value");
                        valueAttribute.Value = level.Name;
                        node.Attributes.Append(valueAttribute);
                    }
                    break;
                }

                var msg = "Somehow your levelMin XML element does not have attributes. Please check your log config file: " + configFile;
                Log.Warn(msg);
                throw new Exception(msg);
            }
            // The previous config is kept as a single .bak copy. Any older backup is deleted first
            // because File.Move fails when the target already exists.
            if (File.Exists(configFile + ".bak"))
            {
                File.Delete(configFile + ".bak");
            }

            File.Move(configFile, configFile + ".bak");
            document.Save(configFile);
        }

    }
}
