// Stand-in for the upload server that UploadEx posts to: a small HttpListener that takes the
// program's multipart chunks, joins them into <folder>/<userID>/<folderID>/<file name> and answers
// "100" once the whole file is in and its MD5 is the Guid it was sent with ("0" while chunks are missing).
// Start: mono UploadServer.exe <prefix, e.g. http://127.0.0.1:8080/> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace UploadEx
{
    class UploadServer
    {
        static void Main(string[] args)
        {
            string folder = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0] + ", writing to " + folder);
            //每个Guid(文件MD5值)已收到的块
            Dictionary<string, byte[][]> received = new Dictionary<string, byte[][]>();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    answer = Receive(context.Request, folder, received);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    answer = ex.Message;
                }
                Console.WriteLine("  answer: " + answer);
                byte[] answerBytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentLength64 = answerBytes.Length;
                context.Response.OutputStream.Write(answerBytes, 0, answerBytes.Length);
                context.Response.Close();
            }
        }

        static string Receive(HttpListenerRequest request, string folder, Dictionary<string, byte[][]> received)
        {
            Dictionary<string, byte[]> fields = ReadMultipart(request);
            string guid = Text(fields, "Guid");
            int chunks = int.Parse(Text(fields, "chunks"));
            int chunk = int.Parse(Text(fields, "chunk"));
            string name = CP_EncryptHelper.DecryptCode("M20", Text(fields, "name"));
            string dir = Path.Combine(folder, Text(fields, "userID"), Text(fields, "folderID"));
            if (!fields.ContainsKey("file") || name == "")
            {
                throw new ArgumentException("missing file or name");
            }
            if (!received.ContainsKey(guid))
            {
                received[guid] = new byte[chunks][];
            }
            byte[][] parts = received[guid];
            parts[chunk] = fields["file"];
            Console.WriteLine("chunk " + (chunk + 1) + "/" + chunks + " of " + name + ": " + parts[chunk].Length + " bytes");
            if (Array.IndexOf(parts, null) >= 0)
            {
                return "0";
            }
            received.Remove(guid);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                foreach (byte[] part in parts)
                {
                    fs.Write(part, 0, part.Length);
                }
            }
            string md5 = MD5Value.GetMD5HashFromFile(path);
            Console.WriteLine("wrote " + path + ", MD5 " + md5);
            return md5 == guid ? "100" : "MD5 differs from Guid";
        }

        static string Text(Dictionary<string, byte[]> fields, string name)
        {
            if (!fields.ContainsKey(name))
            {
                throw new ArgumentException("missing field " + name);
            }
            return Encoding.UTF8.GetString(fields[name]);
        }

        /// <summary>
        /// 按 Program.cs 的写法读取 multipart 正文: 各部分以 --boundary 分隔,
        /// 最后一个字段的值后面直接是 --boundary--
        /// </summary>
        static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest request)
        {
            string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + "boundary=".Length);
            MemoryStream ms = new MemoryStream();
            request.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            byte[] delimiter = Encoding.ASCII.GetBytes(boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            Dictionary<string, byte[]> fields = new Dictionary<string, byte[]>();
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int next = IndexOf(body, delimiter, start + delimiter.Length);
                int headerStart = start + delimiter.Length;
                int dataStart = IndexOf(body, headerEnd, headerStart);
                if (next < 0 || dataStart < 0 || dataStart > next)
                {
                    break;
                }
                string header = Encoding.UTF8.GetString(body, headerStart, dataStart - headerStart);
                dataStart += headerEnd.Length;
                int dataEnd = next;
                if (dataEnd - dataStart >= 2 && body[dataEnd - 2] == '\r' && body[dataEnd - 1] == '\n')
                {
                    dataEnd -= 2;
                }
                byte[] data = new byte[dataEnd - dataStart];
                Array.Copy(body, dataStart, data, 0, data.Length);
                fields[Regex.Match(header, ";name=\"([^\"]*)\"").Groups[1].Value] = data;
                start = next;
            }
            return fields;
        }

        static int IndexOf(byte[] data, byte[] value, int from)
        {
            for (int i = from; i <= data.Length - value.Length; i++)
            {
                int j = 0;
                while (j < value.Length && data[i + j] == value[j])
                {
                    j++;
                }
                if (j == value.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
