// A plain stand-in for the host application's automation objects (there is no host and no COM on this
// machine). The interop declarations in src/CaseWare name these classes through CoClass. A client file here
// is a text file of Name=Value metadata lines; dialogs and UpdateUI are written to stderr.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CaseWare.StandIn
{
    public class HostApplication : CWApplication
    {
        /// <summary>
        /// This stub gives one fixed version string for every kind and ignores Type, whereas the
        /// host gives the version of the kind asked for.
        /// </summary>
        public string this[CWVersionType Type] => "2024.00.150";

        public CWClient ActiveClient => new HostClient(Environment.GetEnvironmentVariable("CW_ACTIVE_CLIENT"));

        public ICWClients Clients { get; } = new HostClients();

        public void UpdateUI()
        {
            Console.Error.WriteLine("UpdateUI");
        }
    }

    public class HostClients : ICWClients
    {
        private readonly List<CWClient> opened = new List<CWClient>();

        /// <summary>
        /// UserId and Password are ignored here, so any credentials open the file.
        /// </summary>
        public CWClient Open(string FileName, object UserId, object Password)
        {
            var client = new HostClient(FileName);
            opened.Add(client);
            return client;
        }

        public CWMetaData GetMetaData(string Path) => new HostMetaData(Path);

        public IEnumerator GetEnumerator() => opened.GetEnumerator();
    }

    public class HostClient : CWClient
    {
        public HostClient(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    public class HostMetaData : CWMetaData
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public HostMetaData(string path)
        {
            this.path = path;
            foreach (var line in File.ReadAllLines(path).Where(l => l.Contains("=")))
            {
                values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public CWMetaDataProperty this[string Name] => new HostMetaDataProperty(values[Name]);

        public bool Exists(string Name) => values.ContainsKey(Name);

        public void Add(string Name, object Value)
        {
            values[Name] = Convert.ToString(Value);
        }

        public void Remove(string Name)
        {
            values.Remove(Name);
        }

        public void Commit()
        {
            File.WriteAllLines(path, values.Select(p => p.Key + "=" + p.Value));
        }
    }

    public class HostMetaDataProperty : CWMetaDataProperty
    {
        public HostMetaDataProperty(object value)
        {
            this.value = value;
        }

        public object value { get; }
    }

    public class HostUtilities : CWUtilities
    {
        public object RunHTMLDialog(string sHTMLFileName, object argument, object Flags)
        {
            // No dialog is shown here: the file name and argument go to stderr, and the result is
            // always null.
            Console.Error.WriteLine("RunHTMLDialog " + sHTMLFileName + ": " + argument);
            return null;
        }

        public string StreamToBase64(object stream) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToString(stream)));
    }
}
