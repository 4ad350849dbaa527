// Stand-in for the device's Ion framework: a request of the device's web server, with its uploaded files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ion.Framework.Http
{
    public class HttpFile : IDisposable
    {
        private readonly byte[] m_Content;

        public HttpFile(string fileName, byte[] content)
        {
            FileName = fileName;
            m_Content = content;
        }

        public string FileName { get; private set; }

        // Writes the file under its own name into the folder and returns its path.
        public string CopyTo(string folder)
        {
            string path = Path.Combine(folder, Path.GetFileName(FileName));
            File.WriteAllBytes(path, m_Content);
            return path;
        }

        public void Dispose()
        {
        }
    }

    public class HttpForm
    {
        private readonly Dictionary<string, HttpFile> m_Files;

        public HttpForm(HttpFile[] files)
        {
            m_Files = files.ToDictionary(x => x.FileName);
        }

        public string[] GetFiles()
        {
            return m_Files.Keys.ToArray();
        }

        public HttpFile GetFile(string name)
        {
            return m_Files[name];
        }
    }

    public class HttpRequest
    {
        public HttpRequest(HttpForm form)
        {
            Form = form;
        }

        public HttpForm Form { get; private set; }
    }

    public class HttpContext
    {
        public HttpContext(params HttpFile[] files)
        {
            Request = new HttpRequest(new HttpForm(files));
        }

        public HttpRequest Request { get; private set; }
    }
}
