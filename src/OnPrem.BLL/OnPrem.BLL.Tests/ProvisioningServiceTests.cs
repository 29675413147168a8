/*
 * Tests ProvisioningService by driving its ProcessRequest through an in-process ASP.NET pipeline,
 * with no IIS. Each test builds a fake worker request, wraps it in an HttpContext, and reads back
 * the status, headers and body written to a StringWriter. All tests share the single process-wide
 * SPContext.Current web, so content types and field translations stored by one test stay visible
 * to the others. Rights are lowered only inside GetWithoutRights, which restores them before
 * returning.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint;
using OnPrem.BLL.Layouts.OnPrem.BLL;
using Xunit;

namespace OnPrem.BLL.Tests
{
    public class ProvisioningServiceTests
    {
        private const string TitleFieldId = "fa564e0f-0c70-4ab9-b863-0177e6ddd247";

        /// <summary>
        /// Gives the AppDomain an application physical path (the test binaries' folder) and the
        /// virtual path "/", which SimpleWorkerRequest and HttpContext read when they run outside a
        /// host created by ApplicationHost.
        /// </summary>
        static ProvisioningServiceTests()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        /// <summary>
        /// A worker request that serves a chosen verb and a preloaded url-encoded form body, and
        /// records the response status and headers so tests can assert on them.
        /// </summary>
        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string verb;
            private readonly byte[] form;
            public readonly StringWriter Body;
            public readonly NameValueCollection Headers = new NameValueCollection();
            public int Status;

            public WorkerRequest(string verb, string query, string form, StringWriter body)
                : base("ProvisioningService.aspx", query, body)
            {
                this.verb = verb;
                this.form = Encoding.UTF8.GetBytes(form);
                Body = body;
            }

            public override string GetHttpVerbName() => verb;
            public override byte[] GetPreloadedEntityBody() => form;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            /// <summary>
            /// These three overrides capture what the handler sends; the OPTIONS test reads the
            /// CORS headers back from Headers.
            /// </summary>
            public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;
            public override void SendKnownResponseHeader(int index, string value) => Headers.Add(GetKnownResponseHeaderName(index), value);
            public override void SendUnknownResponseHeader(string name, string value) => Headers.Add(name, value);

            public override string GetKnownRequestHeader(int index)
            {
                // Content-Type is reported only when there is a form, so ASP.NET parses the body
                // into Request.Form; Content-Length is always sent, and is 0 for GET.
                if (index == HeaderContentType && form.Length > 0) return "application/x-www-form-urlencoded";
                if (index == HeaderContentLength) return form.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
        }

        private static WorkerRequest Call(string verb, string query, string form = "")
        {
            var request = new WorkerRequest(verb, query, form, new StringWriter());
            var context = new HttpContext(request);
            new ProvisioningService().ProcessRequest(context);
            // Flushing pushes the buffered status, headers and body into the worker request before
            // the caller reads them.
            context.Response.Flush();
            return request;
        }

        private static string Get(string query) => Call("GET", query).Body.ToString();

        /// <summary>
        /// Lowers the rights on the shared web to none for one call; the finally block puts back
        /// FullMask so that later tests are not denied access.
        /// </summary>
        private static string GetWithoutRights(string query)
        {
            SPContext.Current.Web.EffectiveBasePermissions = SPBasePermissions.EmptyMask;
            try { return Get(query); }
            finally { SPContext.Current.Web.EffectiveBasePermissions = SPBasePermissions.FullMask; }
        }

        /// <summary>
        /// Builds a URL-escaped JSON array with one target holding one translation, so ("name",
        /// "de-DE", "Titel") gives the escaped form of
        /// [{"Target":"name","Translations":[{"Key":"de-DE","Value":"Titel"}]}]. The arguments are
        /// inserted as they are, so they must not contain quotes.
        /// </summary>
        private static string Translations(string target, string culture, string value) =>
            Uri.EscapeDataString("[{\"Target\":\"" + target + "\",\"Translations\":[{\"Key\":\"" + culture + "\",\"Value\":\"" + value + "\"}]}]");

        [Fact]
        public void OptionsIsAnsweredWithTheCorsHeaders()
        {
            var request = Call("OPTIONS", "");
            Assert.Equal(200, request.Status);
            Assert.Equal("*", request.Headers["Access-Control-Allow-Origin"]);
            Assert.Equal("GET,OPTIONS,POST", request.Headers["Access-Control-Allow-Methods"]);
        }

        [Fact]
        public void PingAnswersTrue()
        {
            Assert.Equal("true", Get("operation=ping"));
        }

        [Fact]
        public void CreateContentTypeAppliesEachTranslation()
        {
            var translations = Uri.EscapeDataString("[{\"Target\":\"Name\",\"Translations\":["
                + "{\"Key\":\"fr-FR\",\"Value\":\"Facture\"},{\"Key\":\"en-US\",\"Value\":\"Bill\"}]},"
                + "{\"Target\":\"Group\",\"Translations\":[{\"Key\":\"en-US\",\"Value\":\"Other\"}]}]");
            var body = Get("operation=createcontenttype&Id=0x0100A1&Name=Invoice&Group=Finance&Description=Sent&Translations=" + translations);

            Assert.Equal("\"0x0100A1\"", body);
            // The lookup uses "Bill", the en-US name translation, rather than "Invoice", while
            // Group keeps "Finance" even though an en-US Group translation was sent.
            var contentType = SPContext.Current.Web.ContentTypes["Bill"];
            Assert.Equal("Finance", contentType.Group);
            Assert.Equal("Sent", contentType.Description);
            Assert.Equal("Facture", contentType.NameResource.GetValueForUICulture(new CultureInfo("fr-FR")));

            // Without rights, createcontenttype returns the exception text in quotes, as it quotes
            // its results, and no content type is added.
            Assert.StartsWith("\"System.UnauthorizedAccessException", GetWithoutRights("operation=createcontenttype&Id=0x0100A2&Name=Receipt"));
            Assert.Null(SPContext.Current.Web.ContentTypes["Receipt"]);
        }

        [Fact]
        public void AddFieldTranslationsPutsNameOnTheTitle()
        {
            var body = Get("operation=addfieldtranslations&FieldId=" + TitleFieldId + "&Translations=" + Translations("name", "de-DE", "Titel"));

            Assert.Equal("true", body);
            var field = SPContext.Current.Web.Fields[new Guid(TitleFieldId)];
            Assert.Equal("Titel", field.TitleResource.GetValueForUICulture(new CultureInfo("de-DE")));

            body = GetWithoutRights("operation=addfieldtranslations&FieldId=" + TitleFieldId + "&Translations=" + Translations("name", "it-IT", "Titolo"));
            // addfieldtranslations returns its errors unquoted, and the it-IT value is absent
            // while the de-DE one set above stays.
            Assert.StartsWith("System.UnauthorizedAccessException", body);
            Assert.Null(field.TitleResource.GetValueForUICulture(new CultureInfo("it-IT")));
        }

        [Fact]
        public void PostReadsTheFormAsGetReadsTheQuery()
        {
            var form = "operation=addfieldtranslations&FieldId=" + TitleFieldId + "&Translations=" + Translations("Description", "en-US", "The name");

            // The query asks for ping but the form asks for addfieldtranslations; the changed
            // Description shows that the form's operation is the one that ran.
            Assert.Equal("true", Call("POST", "operation=ping", form).Body.ToString());
            Assert.Equal("The name", SPContext.Current.Web.Fields[new Guid(TitleFieldId)].Description);
        }

        [Fact]
        public void ErrorsComeBackAsTheirText()
        {
            // A FieldId that is not a Guid fails to parse; an unknown Guid is rejected by the
            // field collection; and a content type id with non-hex digits is rejected when the id
            // is built.
            Assert.StartsWith("System.FormatException", Get("operation=addfieldtranslations&FieldId=title"));
            Assert.StartsWith("System.ArgumentException", Get("operation=addfieldtranslations&FieldId=" + Guid.NewGuid()));
            Assert.StartsWith("\"System.ArgumentException", Get("operation=createcontenttype&Id=0x01zz&Name=Invoice"));
        }
    }
}
