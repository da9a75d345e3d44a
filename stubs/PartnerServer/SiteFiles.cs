/*
 * Part of the stand-in for the partner's web server (see Program.cs): serves the files of the site
 * folder for GET and HEAD. Responses carry Content-Length, Last-Modified (the file's time, whole
 * seconds) and Accept-Ranges; a GET with If-Modified-Since at or after that time gets 304; a
 * single byte range ("bytes=a-b", "bytes=a-", "bytes=-n") gets 206 with exactly those bytes and a
 * Content-Range, a range past the end gets 416, other Range forms are ignored (whole file, 200).
 * A path outside the site folder, a folder or a missing file gets 404.
 *
 * In .xml and .config files the token {SERVER} is replaced by the server's base URL; length and
 * ranges refer to the replaced text (UTF-8). Such a file is dated no earlier than the server's
 * start, because its content changes with the server's address, so a copy fetched from a run on
 * another port counts as older.
 *
 * generated-files.txt in the site folder lists files ("relative/path size-in-bytes" per line, '#'
 * starts a comment) that are created at start-up when missing or of another size, with content that
 * depends only on the path and size, so large sample files need not be stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace PartnerServer
{
    class SiteFiles
    {
        public const string ServerToken = "{SERVER}";
        public const string GeneratedFilesList = "generated-files.txt";

        readonly string _root;
        readonly string _baseUrl;
        readonly DateTime _startUtc;

        public SiteFiles(string root, string baseUrl)
        {
            _root = root.TrimEnd(Path.DirectorySeparatorChar);
            _baseUrl = baseUrl;
            _startUtc = WholeSeconds(DateTime.UtcNow);
        }

        public string Root
        {
            get { return _root; }
        }

        /// <summary>
        /// Maps a URL path ("/files/a.bin", escaped or not) to a path inside the site folder, or null
        /// when it is empty or would leave the folder.
        /// </summary>
        public string ResolvePath(string urlPath)
        {
            string path = _root;
            foreach (string rawSegment in urlPath.Split('/'))
            {
                if (rawSegment.Length == 0)
                    continue;
                string segment = Uri.UnescapeDataString(rawSegment);
                if (segment == "." || segment == ".." || segment.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                    || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return null;
                path = Path.Combine(path, segment);
            }
            if (path == _root)
                return null;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return null;
            return full;
        }

        /// <summary>
        /// Reads a site text file with {SERVER} replaced by the base URL.
        /// </summary>
        public string ReadServedText(string path, out bool hadToken)
        {
            string text = File.ReadAllText(path);
            hadToken = text.Contains(ServerToken);
            return hadToken ? text.Replace(ServerToken, _baseUrl) : text;
        }

        public string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            bool head = request.HttpMethod == "HEAD";
            string path = ResolvePath(request.Url.AbsolutePath);
            if (path == null || !File.Exists(path))
            {
                byte[] notFound = Encoding.UTF8.GetBytes("Not found: " + request.Url.AbsolutePath + "\n");
                response.StatusCode = 404;
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = notFound.Length;
                if (!head)
                    response.OutputStream.Write(notFound, 0, notFound.Length);
                return "";
            }

            var info = new FileInfo(path);
            DateTime modified = WholeSeconds(info.LastWriteTimeUtc);
            long length = info.Length;
            byte[] content = null;
            if (IsTemplate(info.Extension))
            {
                bool hadToken;
                content = new UTF8Encoding(false).GetBytes(ReadServedText(path, out hadToken));
                length = content.Length;
                if (hadToken && _startUtc > modified)
                    modified = _startUtc;
            }

            response.ContentType = ContentTypeOf(info.Extension);
            response.AddHeader("Last-Modified", modified.ToString("r", CultureInfo.InvariantCulture));
            response.AddHeader("Accept-Ranges", "bytes");

            string range = request.Headers["Range"];
            DateTime since;
            if (!head && range == null && TryParseHttpDate(request.Headers["If-Modified-Since"], out since) && modified <= since)
            {
                response.StatusCode = 304;
                return "not modified";
            }

            long start = 0;
            long count = length;
            string note = "";
            if (range != null)
            {
                long first, last;
                switch (ParseRange(range, length, out first, out last))
                {
                    case RangeResult.Satisfiable:
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", first, last, length));
                        start = first;
                        count = last - first + 1;
                        note = string.Format("{0} bytes of {1}", count, length);
                        break;
                    case RangeResult.Unsatisfiable:
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + length);
                        response.ContentLength64 = 0;
                        return "range not satisfiable";
                    default:
                        note = "range ignored";
                        break;
                }
            }
            else
            {
                note = length + " bytes";
            }

            response.ContentLength64 = count;
            if (head)
                return note;

            Stream output = response.OutputStream;
            if (content != null)
            {
                output.Write(content, (int)start, (int)count);
            }
            else
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.Seek(start, SeekOrigin.Begin);
                    var buffer = new byte[64 * 1024];
                    long left = count;
                    while (left > 0)
                    {
                        int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (read <= 0)
                            throw new IOException("File shrank while being sent: " + path);
                        output.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            return note;
        }

        /// <summary>
        /// The kinds of site file in which {SERVER} is replaced: .xml and .config files.
        /// </summary>
        public static bool IsTemplate(string extension)
        {
            return string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".config", StringComparison.OrdinalIgnoreCase);
        }

        enum RangeResult { Ignored, Satisfiable, Unsatisfiable }

        /// <summary>
        /// One range of the bytes unit. Several ranges, other units and malformed values are
        /// ignored (the whole file is sent).
        /// </summary>
        static RangeResult ParseRange(string header, long length, out long first, out long last)
        {
            first = last = 0;
            string value = header.Trim();
            if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                return RangeResult.Ignored;
            value = value.Substring("bytes=".Length).Trim();
            if (value.Contains(","))
                return RangeResult.Ignored;
            int dash = value.IndexOf('-');
            if (dash < 0)
                return RangeResult.Ignored;
            string from = value.Substring(0, dash).Trim();
            string to = value.Substring(dash + 1).Trim();
            long a, b;
            if (from.Length == 0)
            {
                // Suffix range: the last b bytes.
                if (!TryParseNonNegative(to, out b))
                    return RangeResult.Ignored;
                if (b == 0 || length == 0)
                    return RangeResult.Unsatisfiable;
                first = Math.Max(0, length - b);
                last = length - 1;
                return RangeResult.Satisfiable;
            }
            if (!TryParseNonNegative(from, out a))
                return RangeResult.Ignored;
            if (to.Length == 0)
            {
                b = long.MaxValue;
            }
            else if (!TryParseNonNegative(to, out b) || b < a)
            {
                return RangeResult.Ignored;
            }
            if (a >= length)
                return RangeResult.Unsatisfiable;
            first = a;
            last = Math.Min(b, length - 1);
            return RangeResult.Satisfiable;
        }

        static bool TryParseNonNegative(string text, out long value)
        {
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        static bool TryParseHttpDate(string text, out DateTime utc)
        {
            utc = DateTime.MinValue;
            if (string.IsNullOrEmpty(text))
                return false;
            return DateTime.TryParseExact(text.Trim(), new[] { "r", "dddd, dd-MMM-yy HH:mm:ss 'GMT'", "ddd MMM d HH:mm:ss yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }

        static DateTime WholeSeconds(DateTime utc)
        {
            return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        static string ContentTypeOf(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".xml":
                case ".config": return "text/xml; charset=utf-8";
                case ".html":
                case ".htm": return "text/html; charset=utf-8";
                case ".txt": return "text/plain; charset=utf-8";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Creates the files named in generated-files.txt that are missing or of another size, and
        /// returns their relative paths.
        /// </summary>
        public List<string> CreateGeneratedFiles()
        {
            var made = new List<string>();
            string listPath = Path.Combine(_root, GeneratedFilesList);
            if (!File.Exists(listPath))
                return made;
            int lineNumber = 0;
            foreach (string rawLine in File.ReadAllLines(listPath))
            {
                lineNumber++;
                string line = rawLine;
                int hash = line.IndexOf('#');
                if (hash >= 0)
                    line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                int space = line.LastIndexOfAny(new[] { ' ', '\t' });
                long size;
                string relative = space > 0 ? line.Substring(0, space).Trim() : null;
                string path = relative != null ? ResolvePath(relative.Replace('\\', '/')) : null;
                if (path == null || !TryParseNonNegative(line.Substring(space + 1), out size))
                    throw new FormatException(string.Format("{0} line {1}: expected \"relative/path size\"", listPath, lineNumber));
                if (File.Exists(path) && new FileInfo(path).Length == size)
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                WriteGeneratedContent(path, size, relative.Replace('\\', '/'));
                made.Add(relative + " (" + size + " bytes)");
            }
            return made;
        }

        /// <summary>
        /// Pseudo-random bytes (xorshift32) seeded from the relative path, so every chunk of the file
        /// differs and a misplaced range shows up in a comparison.
        /// </summary>
        static void WriteGeneratedContent(string path, long size, string name)
        {
            uint state = 2166136261;
            foreach (char c in name)
            {
                state = (state ^ c) * 16777619;
            }
            if (state == 0)
                state = 1;
            string temp = path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[64 * 1024];
                long left = size;
                while (left > 0)
                {
                    int n = (int)Math.Min(buffer.Length, left);
                    for (int i = 0; i < n; i++)
                    {
                        state ^= state << 13;
                        state ^= state >> 17;
                        state ^= state << 5;
                        buffer[i] = (byte)(state >> 24);
                    }
                    file.Write(buffer, 0, n);
                    left -= n;
                }
            }
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
    }
}
