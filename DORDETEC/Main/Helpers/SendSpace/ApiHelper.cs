/*
 * Parses the XML replies of an anonymous upload service into plain result objects. There are two
 * calls, the request for upload info and the upload-done reply, and each accepts either a response
 * stream or its text. Both build an XDocument through a reader that ignores DTDs and resolves
 * nothing external. Then a private overload reads the fields by hand with LINQ to XML and logs
 * either the error text or the key success value. The XmlRoot, XmlAttribute and XmlElement
 * markings on the entity classes mirror the expected layout, but this parser does not use
 * XmlSerializer.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace DORDETEC.Main.Helpers.SendSpace
{
	public class ApiHelper
	{
		#region actions
		/// <summary>
		/// The action name for requesting upload info; it is not used in this parsing code.
		/// </summary>
		public const string uploadGetInfo = "anonymous.uploadGetInfo";

		#endregion actions

		#region public
		public static UploadResult GetUploadRequestResult(Stream responseStream)
		{
			XDocument doc = LoadDocument(responseStream);
            return GetUploadRequestResult(doc);
		}

		public static UploadResult GetUploadRequestResult(string responseStreamContent)
		{
			XDocument doc = ParseDocument(responseStreamContent);
            return GetUploadRequestResult(doc);
		}

        private static UploadResult GetUploadRequestResult(XDocument document)
		{
			UploadResult res = new UploadResult();
			// The root must be named result. A missing element or attribute here gives a
			// NullReferenceException, because .Value is read without any check.
			XElement result = document.Element("result");
			res.status = result.Attribute("status").Value;
			res.method = result.Attribute("method").Value;
            // Only the exact string "fail" counts as an error; any other status is read as success
            // and must carry an upload element.
            res.isError = res.status == "fail";
			if (res.isError)
			{
				XElement error = result.Element("error");
				res.error = new ErrorInfo();
				res.error.code = error.Attribute("code").Value;
				res.error.text = error.Attribute("text").Value;
			}
			else
			{
				XElement upload = result.Element("upload");
				res.upload = new UploadInfo();
				res.upload.url = upload.Attribute("url").Value;
				res.upload.progressUrl = upload.Attribute("progress_url").Value;
				// Convert.ToInt64 throws FormatException if max_file_size is not a whole number.
				res.upload.maxFileSize = Convert.ToInt64(upload.Attribute("max_file_size").Value);
				res.upload.uploadIdentifier = upload.Attribute("upload_identifier").Value;
				res.upload.extraInfo = upload.Attribute("extra_info").Value;
			}
			// On success the log gets extra_info; on failure it gets the error text.
			Windows.LogWindow.Log(res.isError ? res.error.text : res.upload.extraInfo);
			return res;
		}
        public static UploadDoneInfo GetUploadResult(Stream responseStream)
        {
            XDocument doc = LoadDocument(responseStream);
            return GetUploadResult(doc);
        }

        public static UploadDoneInfo GetUploadResult(string responseStreamContent)
        {
            XDocument doc = ParseDocument(responseStreamContent);
            return GetUploadResult(doc);
        }

        private static UploadDoneInfo GetUploadResult(XDocument document)
		{
			UploadDoneInfo res = new UploadDoneInfo();
			// Unlike the info reply, status here is a child element, not an attribute, and the
			// root is upload_done.
			XElement result = document.Element("upload_done");
			res.status = result.Element("status").Value;
			res.isError = res.status == "fail";
			if (res.isError)
			{
				XElement error = result.Element("error");
				res.error = new ErrorInfo();
				res.error.code = error.Attribute("code").Value;
				res.error.text = error.Attribute("text").Value;
			}
			else
			{
                // All four success elements are required; any missing one throws a
                // NullReferenceException.
                res.downloadUrl = result.Element("download_url").Value;
				res.deleteUrl = result.Element("delete_url").Value;
				res.fileId = result.Element("file_id").Value;
				res.fileName = result.Element("file_name").Value;
			}
			Windows.LogWindow.Log(res.isError ? res.error.text : res.downloadUrl);
			return res;
		}
		#endregion public

        private static XmlReaderSettings SafeReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // With DTDs ignored and no resolver, DOCTYPE content and external entities are not
            // loaded.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            return settings;
        }

        private static XDocument LoadDocument(Stream responseStream)
        {
            // XmlReaderSettings.CloseInput is false by default, so disposing the reader leaves the
            // stream open for the caller to close.
            using (XmlReader reader = XmlReader.Create(responseStream, SafeReaderSettings()))
            {
                return XDocument.Load(reader);
            }
        }

        private static XDocument ParseDocument(string responseStreamContent)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(responseStreamContent), SafeReaderSettings()))
            {
                return XDocument.Load(reader);
            }
        }
	}

	#region entity
	[Serializable()]
	[XmlRoot("result")]
	public class UploadResult
	{
		[XmlAttribute("method")]
		public string method;

		[XmlAttribute("status")]
		public string status;

		[XmlElement("upload")]
		public UploadInfo upload;

		[XmlElement("error")]
		public ErrorInfo error;
        /// <summary>
        /// isError is derived from status during parsing and is excluded from XML serialization.
        /// Its setter is internal, so only this assembly sets it.
        /// </summary>
        [XmlIgnore]
		public bool isError { get; internal set; }
	}

    [Serializable()]
    [XmlRoot("upload")]
    public class UploadInfo
    {
        [XmlAttribute("url")]
        public string url;
        [XmlAttribute("progress_url")]
        public string progressUrl;
        [XmlAttribute("max_file_size")]
        public long maxFileSize;
        [XmlAttribute("upload_identifier")]
        public string uploadIdentifier;
        [XmlAttribute("extra_info")]
        public string extraInfo;
    }
    [Serializable()]
    [XmlRoot("upload_done")]
    public class UploadDoneInfo
    {        

        [XmlElement("status")]
        public string status;

        [XmlElement("download_url")]
        public string downloadUrl;

        [XmlElement("delete_url")]
        public string deleteUrl;

        [XmlElement("file_id")]
        public string fileId;

        [XmlElement("file_name")]
        public string fileName;

        [XmlElement("error")]
        public ErrorInfo error;

        [XmlIgnore]
        public bool isError { get; internal set; }
    }
    [Serializable()]
    [XmlRoot("error")]
    public class ErrorInfo
    {
        [XmlAttribute("code")]
        public string code;
        [XmlAttribute("text")]
        public string text;
    }
    #endregion entity

}
