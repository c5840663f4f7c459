// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no registry here
// serves: only the members that ResellerMailLib calls. FindFolders sends a real EWS FindFolder SOAP
// request over HTTPS with basic credentials and the requested server version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1
    }

    public enum WellKnownFolderName
    {
        /// <summary>
        /// This stub's enum holds only MsgFolderRoot, whereas the library's enum lists many
        /// well-known folders.
        /// </summary>
        MsgFolderRoot
    }

    public class WebCredentials
    {
        public WebCredentials(string username, string password)
        {
            Credential = new NetworkCredential(username, password);
        }

        internal NetworkCredential Credential { get; }
    }

    public class Mailbox
    {
        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public string Address { get; }
    }

    public class FolderView
    {
        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
    }

    public class FindFoldersResults
    {
        /// <summary>
        /// Here the results hold display-name strings, whereas the library's FindFoldersResults
        /// gives Folder objects.
        /// </summary>
        public List<string> Folders { get; } = new List<string>();
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public abstract class ExchangeServiceBase
    {
        public WebCredentials Credentials { get; set; }

        public bool UseDefaultCredentials { get; set; }
    }

    public class ExchangeService : ExchangeServiceBase
    {
        private const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1)
        {
        }

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; }

        public Uri Url { get; set; }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view)
        {
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"" + Types + "\""
                + " xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\">"
                + "<soap:Header><t:RequestServerVersion Version=\"" + RequestedServerVersion + "\"/></soap:Header>"
                + "<soap:Body><m:FindFolder Traversal=\"Shallow\">"
                + "<m:FolderShape><t:BaseShape>Default</t:BaseShape></m:FolderShape>"
                + "<m:IndexedPageFolderView MaxEntriesReturned=\"" + view.PageSize + "\" Offset=\"0\" BasePoint=\"Beginning\"/>"
                + "<m:ParentFolderIds><t:DistinguishedFolderId Id=\"" + parentFolderName.ToString().ToLowerInvariant() + "\"/></m:ParentFolderIds>"
                + "</m:FindFolder></soap:Body></soap:Envelope>";
            // A null Url reaches WebRequest.Create here and fails there; the library instead
            // raises its own exception saying the Url property must be set.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.UseDefaultCredentials = UseDefaultCredentials;
            if (Credentials != null)
            {
                NetworkCredential credential = Credentials.Credential;
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            XmlDocument answer = new XmlDocument();
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    answer.Load(stream);
                }
            }
            catch (WebException ex)
            {
                throw new ServiceRequestException("The request failed. " + ex.Message, ex);
            }
            FindFoldersResults results = new FindFoldersResults();
            XmlNamespaceManager names = new XmlNamespaceManager(answer.NameTable);
            names.AddNamespace("t", Types);
            foreach (XmlNode name in answer.SelectNodes("//t:Folder/t:DisplayName", names))
            {
                results.Folders.Add(name.InnerText);
            }
            return results;
        }
    }
}
