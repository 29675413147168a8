// A plain in-memory stand-in for SharePoint Server's object model (Microsoft.SharePoint.dll), which
// needs a SharePoint farm: one site with one web that lives as long as the process, and only the
// members that OnPrem.BLL calls, plus the getters SharePoint has for reading back what was stored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : System.Web.UI.Page
    {
    }
}

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Runs the delegate under the caller's own rights, unlike SharePoint, which runs it as
            // the application pool account; CheckPermissions inside the delegate therefore still
            // sees a lowered mask.
            secureCode();
        }
    }

    public class SPContext
    {
        public static SPContext Current { get; } = new SPContext();

        public SPWeb Web { get; } = new SPWeb(new SPSite(Guid.NewGuid()));
    }

    public class SPSite : IDisposable
    {
        public SPSite(Guid id)
        {
            ID = id;
        }

        public Guid ID { get; }

        public SPWeb OpenWeb(Guid webId)
        {
            // Ignores webId and returns the one shared context web, where SharePoint opens a new
            // SPWeb object; changes and the permission mask are therefore shared with
            // SPContext.Current.
            return SPContext.Current.Web;
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site)
        {
            Site = site;
        }

        public Guid ID { get; } = Guid.NewGuid();
        public SPSite Site { get; }
        public uint Language { get; } = 1033;
        public bool AllowUnsafeUpdates { get; set; }
        public SPFieldCollection Fields { get; } = new SPFieldCollection();
        public SPContentTypeCollection ContentTypes { get; } = new SPContentTypeCollection();

        // The caller's rights on this web: a site owner's by default; a test may lower them.
        public SPBasePermissions EffectiveBasePermissions { get; set; } = SPBasePermissions.FullMask;

        public void CheckPermissions(SPBasePermissions permissions)
        {
            if ((EffectiveBasePermissions & permissions) != permissions)
                throw new UnauthorizedAccessException("Access denied.");
        }

        /// <summary>
        /// Stores nothing, unlike SharePoint, which writes the web's changes to the database here;
        /// in this stub, changes are already held in memory.
        /// </summary>
        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ManageLists = 0x800,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public class SPFieldCollection
    {
        private readonly Dictionary<Guid, SPField> fields = new Dictionary<Guid, SPField>
        {
            { new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247"), new SPField { Title = "Title" } }
        };

        public SPField this[Guid id]
        {
            get
            {
                SPField field;
                if (!fields.TryGetValue(id, out field))
                    throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }
    }

    public class SPField
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public SPUserResource TitleResource { get; } = new SPUserResource();
        public SPUserResource DescriptionResource { get; } = new SPUserResource();

        public void Update(bool pushChangesToLists)
        {
        }
    }

    public class SPContentTypeId
    {
        private readonly string id;

        public SPContentTypeId(string id)
        {
            if (!Regex.IsMatch(id, @"\A0x[0-9A-Fa-f]+\z"))
                throw new ArgumentException("The content type id \"" + id + "\" is not valid.");
            this.id = id;
        }

        public override string ToString()
        {
            return id;
        }
    }

    public class SPContentTypeCollection
    {
        private readonly List<SPContentType> contentTypes = new List<SPContentType>();

        public SPContentType this[string name]
        {
            get { return contentTypes.Find(contentType => contentType.Name == name); }
        }

        public SPContentType Add(SPContentType contentType)
        {
            if (contentTypes.Exists(existing => existing.Id.ToString() == contentType.Id.ToString()))
                throw new InvalidOperationException("A duplicate content type \"" + contentType.Id + "\" was found.");
            contentTypes.Add(contentType);
            return contentType;
        }
    }

    public class SPContentType
    {
        public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name)
        {
            Id = contentTypeId;
            Name = name;
        }

        public SPContentTypeId Id { get; }
        public string Name { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public SPUserResource NameResource { get; } = new SPUserResource();
        public SPUserResource DescriptionResource { get; } = new SPUserResource();

        public void Update()
        {
        }
    }

    public class SPUserResource
    {
        private readonly Dictionary<CultureInfo, string> values = new Dictionary<CultureInfo, string>();

        public void SetValueForUICulture(CultureInfo cultureInfo, string value)
        {
            values[cultureInfo] = value;
        }

        public string GetValueForUICulture(CultureInfo cultureInfo)
        {
            string value;
            values.TryGetValue(cultureInfo, out value);
            return value;
        }
    }
}
