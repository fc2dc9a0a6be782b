/*
 * Wraps a remote HTTP service: each public operation builds a relative path and verb and hands it
 * to Invoke, which joins it onto Url, adds the Token header and writes an optional body. That body
 * may be JSON, a raw stream, or a multipart upload that encrypts a file or folder as it is
 * written. Invoke either returns the raw response stream or parses the body as JSON. Key exchange
 * packs and unpacks small zip archives holding a PEM public key and an encrypted session key,
 * using a secret SecurityHelper derives from a peer public key and PrivateKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Alnotor.Connectivity.MedusaCloud.Cloud.Model;
using Alnotor.Connectivity.MedusaCloud.Security;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Alnotor.Connectivity.MedusaCloud
{

    /// <summary>
    /// Holds what is queued for sending to one device: the device id, the folders to send, a retry
    /// counter and the content type.
    /// </summary>
    public class SendInfo
    {
        /// <summary>
        /// Getter-only, so callers add folders to this list instead of replacing it; the
        /// two-argument constructor puts exactly one folder in it.
        /// </summary>
        public List<string> Folder { get; } = new List<string>();

        public SendInfo() { }

        public SendInfo(string deviceId, string folder) : this()
        {
            Folder.Add(folder);
            DeviceId = deviceId;
        }

        public SendInfo(string deviceId, string folder, int count, ContentType type) : this(deviceId, folder)
        {
            TryCount = count;
            ContentType = type;
        }

        public int TryCount { get; set; }
        public string DeviceId { get; set; }
        public ContentType ContentType { get; set; }
    }
    
    /// <summary>
    /// Carries the response body of a failed HTTP call as its message, with the original
    /// WebException as the inner exception.
    /// </summary>
    public class CloudException : Exception
    {
        public CloudException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Url, Token, ServerToken and PrivateKey are read again on every call, so changing them
    /// affects all later requests.
    /// </summary>
    public class CloudService
    {
        public string Url { get; set; }
        public string Token { get; set; }
        public string ServerToken { get; set; }
        public string PrivateKey { get; set; }

        /// <summary>
        /// Any failure, network or HTTP, is logged at debug level and turns into false; it never
        /// throws.
        /// </summary>
        public bool Ping()
        {
            try
            {
                Invoke<string>("ping", "POST");
                return true;
            }
            catch (Exception e)
            {
                Log.Write("CloudService.Ping faild: ", e, Log.LogType.Debug);
                return false;
            }
        }

        public string GetRegisterData(string dataId)
        {
            return Invoke<string>("BarcodeRegisterData/" + dataId, "GET");
        }

        /// <summary>
        /// The value is wrapped in a BarcodeData object and sent as a JSON body.
        /// </summary>
        public void SetRegisterData(string dataId, string regData)
        {
            var data = new BarcodeData();
            data.Data = regData;
            using (var ms = new MemoryStream(Serialize(data)))
            {
                Invoke<bool>("BarcodeRegisterData/" + dataId, "Put", true, ms);
            }
        }

        public void ClearRegisterData(string dataId)
        {
            Invoke<bool>("BarcodeRegisterData/" + dataId, "DELETE");
        }

        public ServerInfo RegisterServer(ServerRegInfo info)
        {
            using (var ms = new MemoryStream(Serialize(info)))
            {
                return Invoke<ServerInfo>("Register/server", "POST", false, ms);
            }
        }

        /// <summary>
        /// Every device returned is marked IsNew before the list is handed back.
        /// </summary>
        public List<DeviceInfo> GetNewDeviceList()
        {
            var list = Invoke<List<DeviceInfo>>("Register/clients", "GET", false);
            foreach (var info in list)
            {
                info.IsNew = true;
            }
            return list;
        }

        public void UnRegisterClient(string deviceId)
        {
            Invoke<string>("Register/clients/" + deviceId, "DELETE");
        }

        public void RegisterNewClient(DeviceInfo info)
        {
            using (var ms = new MemoryStream(Serialize(info)))
            {
                Invoke<string>("Register/clients/", "POST", false, ms);
            }
        }

        public void RegisterClient(string deviceId)
        {
            Invoke<string>("Register/clients/" + deviceId + "/confirm", "POST");
        }

        public DeviceInfo GetClientInfo(string deviceId)
        {
            return Invoke<DeviceInfo>("Register/clients/" + deviceId, "GET");
        }

        public void DeletePublicKey(string deviceId)
        {
            Invoke<string>("PublicKey/" + deviceId, "DELETE");
        }
        
        /// <summary>
        /// Builds an in-memory zip with two entries, public.pem (the key's public key text) and
        /// random_data.enc (the session key encrypted with a secret derived from serverPub and
        /// PrivateKey), and posts it as a multipart upload.
        /// </summary>
        public void SendPublicKey(string deviceId, KeyInfo key, string serverPub)
        {
            using (var ms = new MemoryStream())
            {
                using (var zipStream = new ZipOutputStream(ms))
                {
                    Log.Write("CloudService.SendPublicKey pack pub to pem: " + serverPub, Log.LogType.Debug);
                    zipStream.UseZip64 = UseZip64.On;
                    zipStream.PutNextEntry(new ZipEntry("public.pem"));
                    var content = Encoding.UTF8.GetBytes(key.PublicKey);
                    zipStream.Write(content, 0, content.Length);
                    zipStream.CloseEntry();

                    Log.Write("CloudService.SendPublicKey Encrypt random_data", Log.LogType.Debug);
                    zipStream.PutNextEntry(new ZipEntry("random_data.enc"));
                    var shared = SecurityHelper.ECCAgreementFromText(serverPub, PrivateKey);
                    content = SecurityHelper.EncryptBytes(Encoding.UTF8.GetBytes(key.SessionKey), shared);
                    zipStream.Write(content, 0, content.Length);
                    zipStream.CloseEntry();

                    // Keeps the MemoryStream open when the zip stream is disposed at the end of
                    // this block; disposing it finishes the archive, and only then is the buffer
                    // complete.
                    zipStream.IsStreamOwner = false;
                }

                // Rewinds to the start so Invoke copies the whole archive rather than nothing from
                // the end of the stream.
                ms.Position = 0;
                Invoke<string>("PublicKey/" + deviceId, "POST", false, ms, 0, "multipart/form-data");
            }
        }

        /// <summary>
        /// Downloads a zip in the format SendPublicKey writes, reads the PEM public key and the
        /// encrypted blob, and decrypts the session key with a secret derived from the downloaded
        /// public key and PrivateKey.
        /// </summary>
        public KeyInfo GetPublicKey(string deviceId)
        {
            using (var ms = Invoke<Stream>("PublicKey/" + deviceId, "GET", true, null, 0, "application/json", "application/octet-stream"))
            {
                Log.Write("CloudService.GetPublicKey Decrypt PublicKey: ", Log.LogType.Debug);
                KeyInfo info = new KeyInfo();
                using (var zipStream = new ZipInputStream(ms))
                {
                    ZipEntry theEntry;
                    while ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        var name = theEntry.Name;

                        using (var resultStream = new MemoryStream())
                        {
                            // Each entry is fully copied out, even one with an unknown name, which
                            // the switch below then ignores.
                            StreamUtils.Copy(zipStream, resultStream, new byte[4096]);
                            byte[] data = resultStream.ToArray();
                            switch (name)
                            {
                                case "public.pem":
                                    info.PublicKey = Encoding.UTF8.GetString(data);
                                    Log.Write("CloudService.GetPublicKey PublicKey: " + info.PublicKey, Log.LogType.Debug);
                                    break;
                                case "random_data.enc":
                                    info.Enc = data;
                                    break;
                            }
                        }
                    }
                }

                // Decryption runs only when PrivateKey is set, public.pem was present and
                // non-empty, and random_data.enc was present with at least one byte.
                if (!string.IsNullOrEmpty(PrivateKey) && !string.IsNullOrEmpty(info.PublicKey) && info.Enc != null && info.Enc.Length > 0)
                {
                    var shared = SecurityHelper.ECCAgreementFromText(info.PublicKey, PrivateKey);

                    var result = SecurityHelper.DecryptBytes(info.Enc, shared);
                    info.SessionKey = Encoding.UTF8.GetString(result);
                    Log.Write("CloudService.GetPublicKey Decrypt random_data", Log.LogType.Debug);

                    return info;
                }
            }
            // Reached when any of those parts is missing, so callers get null instead of a
            // half-filled KeyInfo.
            return null;
        }
       
        public List<DeviceInfo> GetFromDeviceList()
        {
            return Invoke<List<DeviceInfo>>("FromDevice", "GET", false);
        }

        public List<ContentFileInfo> GetFromDeviceContentList(string deviceId)
        {
            return Invoke<List<ContentFileInfo>>("FromDevice/" + deviceId, "GET", false);
        }

        /// <summary>
        /// With no publicKey the downloaded bytes are saved unchanged as folder/fileName and that
        /// path is returned. Otherwise the stream is decrypted as a zip into folder and folder is
        /// returned, or null if decryption throws. A failed download throws from Invoke before
        /// either branch.
        /// </summary>
        public string GetFromDeviceContentFile(string deviceId, string fileName, string publicKey, string folder)
        {
            using (Stream ms = Invoke<Stream>(Path.Combine("FromDevice/" + deviceId, fileName), "GET", false))
            {
                if (string.IsNullOrEmpty(publicKey))
                {
                    var fn = Path.Combine(folder, fileName);
                    // Runs before File.Create, so a name that climbs out of folder throws and no
                    // file is written.
                    EnsureInsideFolder(folder, fileName);
                    Log.Write("CloudService.GetToDeviceContentFile save file to : " + fn, Log.LogType.Debug);
                    using (Stream f = File.Create(fn))
                    {

                        byte[] dataBuffer = new byte[8192];
                        int length;
                        while ((length = ms.Read(dataBuffer, 0, dataBuffer.Length)) > 0)
                        {
                            f.Write(dataBuffer, 0, length);
                        }
                    }

                    return fn;
                }

                try
                {
                    var shared = SecurityHelper.ECCAgreementFromText(publicKey, PrivateKey);
                    SecurityHelper.DecryptZipStream(ms, folder, shared);
                    return folder;
                }
                catch (Exception e)
                {
                    Log.Write("CloudService Не удалось расшифровать файл с сервера, возможно файлы остались от старого подключения: " + folder, e, Log.LogType.Error);
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves folder (the current directory when empty) and the combined path to absolute
        /// form and demands the path start with the folder plus a separator, ignoring case.
        /// Example: folder C:\in with path ..\x.txt resolves to C:\x.txt, which does not start with
        /// C:\in\, so it throws.
        /// </summary>
        private static void EnsureInsideFolder(string folder, string path)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, path));
            // Appending the separator keeps a sibling such as C:\inbox from passing as being
            // inside C:\in.
            var prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("File name is outside of the target folder: " + path);
        }

        public void DeleteFromDeviceContentFile(string deviceId, string fileName)
        {
            Invoke<string>("FromDevice/" + deviceId + "/" + fileName, "DELETE");
        }

        /// <summary>
        /// The upload name is the first file found in folder without its extension, plus .zip.enc.
        /// With an empty folder the name segment is empty. Invoke zips and encrypts the whole
        /// folder into the request body.
        /// </summary>
        public void PostFromDeviceContentFile(string deviceId, string folder, string publicKey)
        {            
            string fileName = Path.GetFileNameWithoutExtension(Directory.GetFiles(folder).FirstOrDefault());
            // The response stream is only disposed, never read; a failure shows up as an exception
            // from Invoke.
            using (Invoke<Stream>("FromDevice/" + deviceId + "/" + fileName + ".zip.enc", "POST", false, null, 0   , "multipart/form-data", "application/json", folder, publicKey))
            {

            }
        }

        /// <summary>
        /// Same as the upload above, but the caller supplies the file name and the ToDevice path is
        /// used.
        /// </summary>
        public void PostToDeviceContentFile(string deviceId, string folder, string publicKey, string filename)
        {
            using (Invoke<Stream>("ToDevice/" + deviceId + "/" + filename + ".zip.enc", "POST", false, null, 0, "multipart/form-data", "application/json", folder, publicKey))
            {

            }
        }

        public void DeleteToDeviceContentFile(string deviceId, string fileName)
        {
            Invoke<string>("ToDevice/" + deviceId + "/" + fileName, "DELETE", false);
        }


        /// <summary>
        /// Decrypts the downloaded zip into folder and returns whatever list DecryptZipStream
        /// gives, passing the two callbacks through to it. A decryption failure is logged and
        /// yields an empty list, never null.
        /// </summary>
        public List<string> GetToDeviceContentFile(string deviceId, string fileName, string publicKey, string folder, Action<string> beforeWrite = null, Action<string> afterWrite = null)
        {
            using (Stream ms = Invoke<Stream>(Path.Combine("ToDevice/" + deviceId, fileName), "GET", false))
            {
                try
                {
                    Log.Write("CloudService.GetToDeviceContentFile decrypt to folder: " + folder, Log.LogType.Debug);
                    var shared = SecurityHelper.ECCAgreementFromText(publicKey, PrivateKey);

                    return SecurityHelper.DecryptZipStream(ms, folder, shared, beforeWrite, afterWrite);
                }
                catch (Exception e)
                {
                    Log.Write("CloudService Не удалось расшифровать файл с сервера, возможно файлы остались от старого подключения" + folder, e, Log.LogType.Error);
                }
            }
            return new List<string>();
        }

        public List<ContentFileInfo> GetToDeviceContentList(string deviceId)
        {
            return Invoke<List<ContentFileInfo>>("ToDevice/" + deviceId, "GET", false);
        }


        /// <summary>
        /// Sends one request and returns, by T: the open response stream when T is Stream, in which
        /// case the caller must dispose it; the raw text when T is string; otherwise the JSON body
        /// deserialised. An empty body gives default(T). isAdmin only affects the Token header.
        /// </summary>
        public T Invoke<T>(string url, string method, bool isAdmin = true, Stream data = null, int timeout = 0, string contentType = "application/json;charset=UTF-8", string accept = "application/json", string folder = null, string pubKey = null)
        {
            var uri = CombineUri(url);
            var request = WebRequest.Create(uri) as HttpWebRequest;
            // Guards against a URI scheme that does not produce an HTTP request; the caller then
            // gets default(T) and no request is sent.
            if (request == null)
                return default (T);

            // Zero means keep the default HttpWebRequest timeout, in milliseconds.
            if (timeout != 0)
            {
                request.Timeout = timeout;
            }

            Log.Write("CloudService.Invoke: " + uri, Log.LogType.Debug);
            if (!string.IsNullOrEmpty(Token))
            {
                // With isAdmin and a non-empty ServerToken the header becomes Token@ServerToken;
                // for example tokens a and b give a@b, otherwise just a.
                string tokenHeader = Token + (isAdmin && !string.IsNullOrEmpty(ServerToken) ? "@" + ServerToken : "");
                Log.Write("CloudService.Invoke Token: ***", Log.LogType.Debug);
                request.Headers.Add("Token", tokenHeader);
            }

            request.ContentType = contentType;
            request.Accept = accept;
            
            Log.Write("CloudService.Invoke ContentType/Accept: "+ contentType + "/"+ accept, Log.LogType.Debug);
            request.Method = method;
            try
            {
                // A body is written when a stream is given or when a folder or file path is given
                // for encrypted upload.
                if (data != null || !string.IsNullOrEmpty(folder))
                {

                    if (contentType == "multipart/form-data")
                    {
                        // The boundary is derived from the current clock ticks in hex, so it
                        // changes between calls.
                        var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                        request.KeepAlive = true;
                        request.ContentType = "multipart/form-data; boundary=" + boundary;

                        using (var requestStream = request.GetRequestStream())
                        {
                            // The multipart file name is the last path segment, e.g.
                            // FromDevice/d1/x.zip.enc gives x.zip.enc.
                            string fileName = url.Split('/').Last();
                            byte[] boundarybytes = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                            requestStream.Write(boundarybytes, 0, boundarybytes.Length);

                            var headerTemplate = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\";\r\nContent-Type: {2}\r\n\r\n", "file", fileName, "application/octet-stream");
                            var header = Encoding.UTF8.GetBytes(headerTemplate);
                            requestStream.Write(header, 0, header.Length);
                                                        
                            // A folder or file path takes priority over data; its contents are
                            // encrypted straight into the request stream, so nothing is buffered
                            // in full.
                            if (!string.IsNullOrEmpty(folder))
                            {
                                var shared = SecurityHelper.ECCAgreementFromText(pubKey, PrivateKey);

                                // A path ending in .zip is encrypted as a single file; anything
                                // else is treated as a folder to zip and encrypt.
                                if (folder.EndsWith(".zip"))
                                {
                                    Log.Write("CloudService.Invoke EncryptFile zip: " + folder, Log.LogType.Debug);
                                    SecurityHelper.EncryptFile(folder, requestStream, shared);
                                }
                                else
                                {
                                    Log.Write("CloudService.Invoke EncryptZip folder: " + folder, Log.LogType.Debug);
                                    SecurityHelper.EncryptZip(folder, shared, requestStream);
                                }
                            }
                            else
                            {
                                data.CopyTo(requestStream);
                            }

                            // The closing boundary must follow the payload; without it the form
                            // part is never terminated.
                            boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                        }

                    }
                    else
                    {
                        using (var requestStream = request.GetRequestStream())
                        {
                            data.CopyTo(requestStream);
                        }

                    }
                }
                else if ("POST".Equals(method, StringComparison.OrdinalIgnoreCase))
                {
                    // A body-less POST must declare a zero length explicitly.
                    request.ContentLength = 0;
                }

                if (typeof(T) == typeof(Stream))
                {
                    Log.Write("CloudService.Invoke return stream", Log.LogType.Debug);
                    // The response is not disposed here; ownership of the stream passes to the
                    // caller.
                    return (T)(object)request.GetResponse().GetResponseStream(); //вернем поток
                }

                // An HTTP error status raises WebException from GetResponse and lands in the catch
                // below.
                using (Stream responseStream = request.GetResponse().GetResponseStream())
                {
                    if (responseStream != null && responseStream != Stream.Null)
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            string responseData = reader.ReadToEnd();

                            Log.Write("CloudService.Invoke GetResponse: " + responseData, Log.LogType.Debug);
                            if (!string.IsNullOrEmpty(responseData))
                            {
                                return DeserializeFromString<T>(responseData);
                            }
                        }
                    }
                    return default(T);
                }
            }
            catch (WebException e)
            {

                Log.Write("CloudService.Invoke WebException: ", e, Log.LogType.Debug);
                //WebException handling

                try
                {
                    // When the server sent an error body it is read and rethrown as CloudException
                    // with that text as the message. Without a response, or with an empty stream,
                    // the original WebException is rethrown. Any other exception while reading the
                    // body propagates instead.
                    var response = e.Response as HttpWebResponse;
                    if (response != null)
                    {
                        using (var responseStream = response.GetResponseStream())
                        {
                            if (responseStream != Stream.Null)
                            {
                                using (var reader = new StreamReader(responseStream))
                                {
                                    var resp = reader.ReadToEnd();
                                    Log.Write("CloudService.Invoke parse WebException: " + resp, Log.LogType.Debug);
                                    throw new CloudException(resp, e);
                                }
                            }
                        }
                    }
                }
                catch (CloudException e2)
                {
                    // Lets the CloudException built just above escape this inner try unchanged.
                    throw e2;
                }

                throw e;
            }
        }

        protected Uri CombineUri(string relativeUri)
        {
            // Trims slashes on both sides of the join so exactly one slash separates Url and the
            // relative path.
            return new Uri(Url.TrimEnd('/') + "/" + relativeUri.TrimStart('/'));
        }
        
        /// <summary>
        /// Empty input gives default(T). For string the text is returned as is, without JSON
        /// parsing, so a quoted JSON string keeps its quotes.
        /// </summary>
        public T DeserializeFromString<T>(string data)
        {
            Log.Write("Meduza Deserialize:" + data, Log.LogType.Debug);
            if (string.IsNullOrEmpty(data))
                return default(T);
            if (typeof(T) == typeof(string))
                return (T)(object)data;
            return JsonConvert.DeserializeObject<T>(data);

        }

        public byte[] Serialize<T>(T data)
        {
            var result = SerializeToString(data);
            Log.Write("Meduza serialize:" + result, Log.LogType.Debug);
            return Encoding.UTF8.GetBytes(result);
        }

        public string SerializeToString<T>(T data)
        {
            // Enums are written as their names, and null properties are left out of the JSON.
            string result = JsonConvert.SerializeObject(data, 
                new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() }, NullValueHandling = NullValueHandling.Ignore});
            Log.Write("Meduza SerializeToString:" + result, Log.LogType.Debug);
            return result;
        }
    }
}
