/*
 * Base for settings classes that store string keys under a section named by AppName, in a file
 * resolved against the working directory (config.ini unless overridden). The format is decided
 * once: a missing file or one that loads as XML means XML, and anything else means INI. XML values
 * are cached in a dictionary loaded on first use and written back by a background thread after
 * five seconds without writes. INI values go straight through the Windows profile-string API.
 * Typed readers and writers convert ints, bools, longs, URLs, dates and time spans to and from
 * strings over ReadString and WriteString.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics.Tracing;
using System.Threading;

namespace Utilities
{
    public abstract class Configuration
    {
        protected abstract string AppName { get; }
        protected virtual string FileName { get; } = "config.ini";

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA", SetLastError = true)]
        private static extern int GetPrivateProfileString(string sectionName, string keyName, string defaultVal, StringBuilder returnVal, int returnSize, string fileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WritePrivateProfileString(string sectionName, string keyName, string val, string fileName);

        public Configuration()
        {
        }

        /// <summary>
        /// Null until IsXmlFormat is first read, then fixed for the object's lifetime even if the
        /// file changes later.
        /// </summary>
        private bool? _IsXmlFormat = null;

        protected bool IsXmlFormat
        {
            get
            {
                if (_IsXmlFormat == null)
                {
                    if (!File.Exists(Path.GetFullPath(FileName)))
                    {
                        _IsXmlFormat = true;
                    }
                    else
                    {
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(Path.GetFullPath(FileName));
                            _IsXmlFormat = true;
                        }
                        catch (Exception)
                        {
                            _IsXmlFormat = false;
                        }                        
                    }
                }
                return _IsXmlFormat.Value;
            }
        }

        /// <summary>
        /// _LockForXml guards the dictionary and the save-thread field. The dictionary stays null
        /// until LoadKeyValuesInXml fills it.
        /// </summary>
        private object _LockForXml = new object();
        Dictionary<string, string> _KeyValuesInXml = null;
        /// <summary>
        /// Set on every XML write; the save thread waits on it to see whether more writes are still
        /// coming.
        /// </summary>
        private AutoResetEvent _SaveXmlEvent = new AutoResetEvent(false);
        private Thread _SaveXmlThread = null;
        private void LoadKeyValuesInXml()
        {
            lock (_LockForXml)
            {
                if (_KeyValuesInXml == null)
                {
                    var filePath = Path.GetFullPath(FileName);
                    _KeyValuesInXml = new Dictionary<string, string>();
                    if (File.Exists(filePath))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(filePath);
                        // Only direct children of the root element named AppName are read, each
                        // element name as key and its inner text as value. A repeated child name
                        // makes Add throw.
                        var xmlAppNode = doc.SelectSingleNode(AppName);
                        if (xmlAppNode != null)
                        {
                            foreach (XmlNode n in xmlAppNode.ChildNodes)
                            {
                                _KeyValuesInXml.Add(n.Name, n.InnerText);
                            }
                        }
                    }
                }
            }
        }

        private void SaveKeyValuesToXml()
        {
            lock(_LockForXml)
            {
                // Rebuilds the whole file from the dictionary, so any other content in the file is
                // replaced.
                var doc = new XmlDocument();
                var xmlAppNode = doc.CreateElement(AppName);
                foreach (string k in _KeyValuesInXml.Keys)
                {
                    var xmlNode = doc.CreateElement(k);
                    xmlNode.InnerText = _KeyValuesInXml[k];
                    xmlAppNode.AppendChild(xmlNode);
                }
                doc.AppendChild(xmlAppNode);
                doc.Save(Path.GetFullPath(FileName));
            }
        }

        private void SaveXmlFunc()
        {
            // Each wait returns true while writes keep signalling within five seconds. The loop
            // ends after five quiet seconds, so a burst of writes causes a single save.
            while(_SaveXmlEvent.WaitOne(TimeSpan.FromSeconds(5)))
            {

            }
            lock(_LockForXml)
            {
                SaveKeyValuesToXml();
                // Cleared under the lock so the next ScheduleSaveXml starts a fresh thread.
                _SaveXmlThread = null;
            }
        }

        private void ScheduleSaveXml()
        {
            lock(_LockForXml)
            {
                // Signalling restarts the pending thread's five-second quiet period; a new thread
                // starts only if none is pending.
                _SaveXmlEvent.Set();
                if (_SaveXmlThread == null)
                {
                    _SaveXmlThread = new Thread(SaveXmlFunc);
                    _SaveXmlThread.Start();
                }
            }
        }

        protected string ReadString(string key, string defaultValue = "")
        {            
            if (IsXmlFormat)
            {
                lock(_LockForXml)
                {
                    LoadKeyValuesInXml();
                    if (_KeyValuesInXml.ContainsKey(key)) return _KeyValuesInXml[key];
                    else return defaultValue;
                }                
            }
            else
            {
                StringBuilder psb;
                // Values longer than this 5000-character buffer come back cut off.
                psb = new StringBuilder(5000);
                GetPrivateProfileString(AppName, key, defaultValue, psb, 5000, Path.GetFullPath(FileName));
                return psb.ToString();
            }
        }

        protected bool WriteString(string key, string val)
        {
            if (IsXmlFormat)
            {
                lock (_LockForXml)
                {
                    LoadKeyValuesInXml();
                    if (_KeyValuesInXml.ContainsKey(key)) _KeyValuesInXml.Remove(key);
                    _KeyValuesInXml.Add(key, val);
                    ScheduleSaveXml();                    
                }
                // Reports success as soon as the value is cached; the file itself is written later
                // by the save thread.
                return true;
            }
            else
            {
                // A nonzero return from the API means the write succeeded.
                return WritePrivateProfileString(AppName, key, val, Path.GetFullPath(FileName)) != 0;
            } 
        }

        protected string[] ReadSingleLineStrings(string key)
        {
            var result = new List<string>();
            int index = 1;
            while(true)
            {
                // Reads key1, key2 and so on until a value is missing or empty. For example, key
                // "Url" with Url1=a, Url2=b and no Url3 yields [a, b].
                var line = ReadString(key + index.ToString(), "");
                if (line == "") break;
                result.Add(line);
                index++;
            }
            return result.ToArray();
        }

        protected bool WriteSingleLineStrings(string key, string[] lines)
        {
            int index = 1;
            foreach(var line in lines)
            {
                WriteString(key + index.ToString(), line);
                index++;
            }
            // The empty entry after the last line stops a later read there, even if an older,
            // longer list left entries beyond it.
            WriteString(key + index.ToString(), "");
            return true;
        }

        protected int ReadInt(string key, int defaultValue)
        {
            // The default is passed in as text, so a missing key parses back to it. A stored value
            // that is not a number makes int.Parse throw.
            return int.Parse(ReadString(key, defaultValue.ToString()));
        }
        protected bool WriteInt(string key, int val)
        {
            return WriteString(key, val.ToString());
        }

        protected bool ReadBool(string key, bool defaultValue = false)
        {
            // Only a stored 1 reads as true; any other integer reads as false.
            return ReadInt(key, defaultValue ? 1 : 0) == 1;
        }
        protected bool WriteBool(string key, bool val)
        {
            return WriteInt(key, val ? 1 : 0);
        }

        public static void AssertIsUrlFormat(string txt)
        {
            try
            {
                var uri = new Uri(txt, UriKind.Absolute);
            }
            catch (Exception ex)
            {
                // The new message carries the offending text and the full details of the parse
                // failure.
                throw new Exception(txt + " is not a correct format of url" + Environment.NewLine + ex.ToString());
            }
        }

        protected long ReadLong(string key, long defaultValue)
        {
            return long.Parse(ReadString(key, defaultValue.ToString()));
        }
        protected bool WriteLong(string key, long val)
        {
            return WriteString(key, val.ToString());
        }

        protected string ReadUrl(string key, string defaultValue)
        {
            var url = ReadString(key, defaultValue);
            AssertIsUrlFormat(url);
            return url;
        }
        protected bool WriteUrl(string key, string val)
        {
            AssertIsUrlFormat(val);
            return WriteString(key, val);
        }

        protected DateTime ReadDateTime(string key, DateTime defaultValue)
        {
            // Dates are stored as ticks, and the rebuilt DateTime has Unspecified kind.
            return new DateTime(ReadLong(key, defaultValue.Ticks));
        }
        protected bool WriteDateTime(string key, DateTime val)
        {
            return WriteLong(key, val.Ticks);
        }

        protected TimeSpan ReadTimeSpan(string key, TimeSpan defaultValue)
        {
            // Stored as whole milliseconds in an int, e.g. 1.5 s is stored as 1500.
            return TimeSpan.FromMilliseconds(ReadInt(key, (int)defaultValue.TotalMilliseconds));
        }

        protected bool WriteTimeSpan(string key, TimeSpan val)
        {
            return WriteInt(key, (int)val.TotalMilliseconds);
        }
    }
}
