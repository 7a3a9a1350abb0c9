/*
 * A console program that uploads one file as a series of 2 MB multipart POSTs and reports the
 * result to a window found by its title. Arguments are, in order, the target URL, the file path,
 * the user ID and the folder ID. Chunks are sent one after another on the calling thread; a
 * failing chunk stops the upload. The window is sent -2 for a wrong argument count, 1 only when
 * the last response body is "100", and -1 in every other case.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace UploadEx
{
    class Program
    {
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        //声明
        private static extern IntPtr SendMessage(int hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);
        //定义一个自定义消息常量
        public const int CUSTOM_MESSAGE = 1407;

        static void Main(string[] args)
        {
            #region
            // Exactly four arguments are required; any other count reports -2 and returns before
            // the file is touched.
            if (args.Length != 4)
            {
                SendMsgToMainForm(-2);
                return;
            } 
            #endregion

            string str_httpUrl = args[0];
            string filePath = args[1];
            string str_userID = args[2];
            string folderID = args[3];

            int _rmsg = -1;
            string res = "";
            try
            {
                // Forward slashes are turned into backslashes, so C:/data/a.txt becomes
                // C:\data\a.txt before the existence check.
                if (filePath.Contains("/"))
                {
                    filePath = filePath.Replace('/','\\');
                }
                // A missing file skips the upload entirely, leaving res empty, so -1 is reported.
                if (File.Exists(filePath))
                {
                    FileInfo fi = new FileInfo(filePath);
                    long chunkSize = 1024 * 1024 * 2;
                    // The same hex digest is sent as the Guid field of every chunk; it is an empty
                    // string if hashing failed.
                    string guid = MD5Value.GetMD5HashFromFile(filePath); //文件MD5值,防止做资源下载
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        BinaryReader file = new BinaryReader(fs);

                        byte[] chunkData = new byte[chunkSize];
                        int receivedBytes;
                        int chunks = 0, chunk = 0;

                        string name = fi.Name;
                        //拼接加密文件名
                        string finalyName = CP_EncryptHelper.EncryptCode("M20", name);
                        //文件总块数
                        chunks = (int)Math.Ceiling((fi.Length / (double)chunkSize));


                        // Only receivedBytes of the buffer are written later, so a shorter final
                        // chunk carries no leftover bytes from the previous one.
                        while ((receivedBytes = file.Read(chunkData, 0, chunkData.Length)) > 0)
                        {
                            var guidFileName = System.Guid.NewGuid().ToString();
                            // A new boundary is built for each chunk from the current tick count
                            // in hex; the same string must appear in the body and in the
                            // Content-Type header.
                            string boundaryStr = "---------------" + DateTime.Now.Ticks.ToString("x");
                            byte[] boundaryBytes = Encoding.ASCII.GetBytes("--" + boundaryStr + "\r\n");
                            byte[] endBoundaryBytes = Encoding.ASCII.GetBytes("--" + boundaryStr + "--\r\n");
                            string headerTemplate = "Content-Disposition:form-data;name=\"file\";filename=\"{0}\"\r\nContent-Type:application/octet-stream\r\n\r\n";
                            // The file part's filename is a fresh random GUID; the file's real
                            // name travels only in the name field.
                            byte[] share_header = Encoding.UTF8.GetBytes(string.Format(headerTemplate, guidFileName));

                            // Each field begins with CRLF to end the preceding part's content
                            // before the next boundary line.
                            string paraTemplate = "\r\n--" + boundaryStr + "\r\nContent-Disposition:form-data;name=\"{0}\"\r\n\r\n{1}";

                            byte[] userIDebytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "userID", str_userID));
                            byte[] folderIDebytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "folderID", folderID));
                            byte[] chunksbytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "chunks", chunks));
                            byte[] namebytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "name", finalyName));
                            byte[] chunkbytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "chunk", chunk));
                            byte[] Guidbytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "Guid", guid));
                            // Sent as the literal 2, the megabyte count of the 2 MB chunkSize
                            // above.
                            byte[] chunkSizebytes = Encoding.UTF8.GetBytes(string.Format(paraTemplate, "chunkSize", 2));

                            // Incremented after its value is written into chunkbytes, so chunk
                            // indices run from 0 to chunks - 1.
                            chunk++;
                            MemoryStream ms = new MemoryStream();

                            ms.Write(boundaryBytes, 0, boundaryBytes.Length);
                            ms.Write(share_header, 0, share_header.Length);
                            ms.Write(chunkData, 0, receivedBytes);

                            ms.Write(userIDebytes, 0, userIDebytes.Length);
                            ms.Write(folderIDebytes, 0, folderIDebytes.Length);
                            ms.Write(chunksbytes, 0, chunksbytes.Length);
                            ms.Write(namebytes, 0, namebytes.Length);
                            ms.Write(chunkbytes, 0, chunkbytes.Length);
                            ms.Write(Guidbytes, 0, Guidbytes.Length);
                            ms.Write(chunkSizebytes, 0, chunkSizebytes.Length);

                            ms.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);

                            ms.Position = 0;
                            byte[] totalmsgByte = new byte[ms.Length];
                            ms.Read(totalmsgByte, 0, totalmsgByte.Length);
                            ms.Close();
                            // Invoked immediately below; it assigns the captured res and _rmsg, so
                            // after the loop res holds the body returned for the last chunk sent.
                            Action req = () =>
                            {
                                var httpReq = System.Net.WebRequest.Create(str_httpUrl) as System.Net.HttpWebRequest;
                                if (httpReq == null)
                                {
                                    _rmsg = -1;
                                    return;
                                }

                                try
                                {

                                    httpReq.Method = "Post";
                                    httpReq.ContentType = "multipart/form-data;boundary=" + boundaryStr;
                                    httpReq.ContentLength = totalmsgByte.Length;
                                    Stream reqStream = httpReq.GetRequestStream();
                                    reqStream.Write(totalmsgByte, 0, totalmsgByte.Length);
                                    reqStream.Close();
                                    System.Net.WebResponse response = httpReq.GetResponse();
                                    using (System.IO.Stream stream = response.GetResponseStream())
                                    {
                                        using (System.IO.StreamReader sr = new System.IO.StreamReader(stream, Encoding.GetEncoding("utf-8")))
                                        {
                                            res = sr.ReadToEnd();  //服务器返回的数据

                                        }
                                    }
                                    response.Close();
                                    httpReq.Abort();
                                }
                                catch
                                {
                                    if (httpReq != null)
                                        httpReq.Abort();
                                    _rmsg = -1;
                                    // The rethrow leaves the loop and reaches the outer catch,
                                    // which sets -1, so the remaining chunks are never sent.
                                    throw; //丢失一块即上传失败,不再发送后续块
                                }
                            };
                            req();
                        }
                        file.Close();
                    }
                }
                // Only the final response counts; earlier responses are overwritten by each later
                // chunk.
                if (res == "100")
                {
                    _rmsg = 1;
                }
            }
            catch
            {
                _rmsg = -1;
            }
            SendMsgToMainForm(_rmsg);
        }
        /// <summary>
        /// Sends the status code in wParam with message number CUSTOM_MESSAGE; SendMessage waits
        /// until the target window has processed it.
        /// </summary>
        public static void SendMsgToMainForm(int msg)
        {


            //要先查找到这个窗口
            int hWnd = FindWindow(null, "校园广播");
            // This call from Main is outside its try block, so when the window is absent the
            // exception ends the process unhandled.
            if (hWnd == 0)
                throw new Exception("Could not find Main window!");
            SendMessage(hWnd, CUSTOM_MESSAGE, new IntPtr(msg), IntPtr.Zero);
        }
    }
}
