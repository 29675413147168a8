/*
 * A SharePoint layouts page that acts as a small JSON endpoint. Page_Load sets CORS headers,
 * answers OPTIONS preflight requests, reads the "operation" argument and dispatches to create a
 * content type, add translations to a site column, or answer a ping. Every argument is read
 * through GetFromQuerystring, from the form on POST and from the query string otherwise. Both
 * write operations check that the caller has ManageLists on the current web, then reopen the site
 * and web by ID under elevated privileges. Translations arrive as a JSON array of Translation and
 * are written by reflection to "<Name>Resource" properties, one culture at a time. Failures are
 * returned to the client as exception text rather than as an error status.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.SharePoint;

namespace OnPrem.BLL.Layouts.OnPrem.BLL
{
    using CultureByLocaleId = Dictionary<uint, string>;

    public class ProvisioningService : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        /// <summary>
        /// The response is cleared and CORS headers are added before any branching, so both the
        /// preflight reply and the normal reply carry them.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Clear();
            Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Response.Headers.Add("Access-Control-Allow-Methods", "GET,OPTIONS,POST");
            Response.Headers.Add("Access-Control-Allow-Headers",
                "Content-Type, Authorization, Content-Length, X-Requested-With");
            Response.Headers.Add("Access-Control-Allow-Credentials", "true");

            //respond to OPTIONS
            if (Request.HttpMethod == "OPTIONS")
            {
                Response.StatusCode = 200;
                // Response.End stops the request here, so a preflight request never reaches the
                // dispatch below.
                Response.End();
            }

            //Arguments
            var sOperation = GetFromQuerystring("operation").ToLower();

            //Rest operation
            var res = "";
            // GetFromQuerystring never returns null, so ToLower cannot fail. An unknown or missing
            // operation leaves res empty and sends an empty body.
            switch (sOperation)
            {
                case "createcontenttype":
                    // This result is already a JSON string literal, while AddFieldTranslations
                    // returns raw "true" or exception text.
                    res = CreateContentType();
                    break;
                case "addfieldtranslations":
                    res = AddFieldTranslations();
                    break;
                case "ping":
                    res = "true";
                    break;
            }
            //Send Response
            Response.Headers.Add("Content-type", "text/json");
            Response.Headers.Add("Content-type", "application/json");
            Response.ContentType = "application/json";
            Response.Write(res);
            Response.End();
        }

        /// <summary>
        /// Reads the "Translations" JSON and the "FieldId" GUID, and returns "true" on success or
        /// the exception text. For example, an empty FieldId fails in Guid.Parse and returns the
        /// FormatException text.
        /// </summary>
        private string AddFieldTranslations()
        {
            var sRes = "";

            try
            {
                //Arguments
                var translationsAsJson = GetFromQuerystring("Translations");
                var fieldIdAsString = GetFromQuerystring("FieldId");
                var FieldId = Guid.Parse(fieldIdAsString);

                var translations = translationsAsJson.Deserialize<Translation[]>();

                // The permission check runs as the real caller before elevation, and it throws
                // when the caller lacks ManageLists; the catch below turns that into the response
                // text.
                SPContext.Current.Web.CheckPermissions(SPBasePermissions.ManageLists);
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Elevation only applies to objects opened inside the delegate, so the site
                    // and web are reopened by ID instead of using the caller's SPContext objects.
                    using (var site = new SPSite(SPContext.Current.Web.Site.ID))
                    using (var web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        web.AllowUnsafeUpdates = true;
                        var field = web.Fields[FieldId];
                        foreach (var translation in translations)
                            SetValues(web, translation, field,
                                translation.Target.Equals("name", StringComparison.CurrentCultureIgnoreCase) ? "Title" : translation.Target);
                        // Passing true pushes the changed site column to lists that already use
                        // it.
                        field.Update(true);
                        web.Update();
                        web.AllowUnsafeUpdates = false;
                        sRes = "true";
                    }
                });
            }
            catch (Exception ex)
            {
                sRes = ex.ToString();
            }
            return sRes;
        }

        /// <summary>
        /// Applies every culture/text pair of one translation to the named property of obj, and
        /// always returns null.
        /// </summary>
        public string SetValues(SPWeb web, Translation translation, object obj, string fieldName)
        {
            foreach (var k in translation.Translations.Keys)
            {
                SetValue(web, k, translation.Translations[k], obj, fieldName);
            }
            return null;
        }

        private string SetValue(SPWeb web, string culture, string value, object obj, string fieldName)
        {
            // Empty text is skipped, so an existing translation for that culture is not blanked.
            if (string.IsNullOrEmpty(value)) return value;

            //SetValueForUICulture
            var prop =
                obj.GetType().GetProperty(fieldName + "Resource");
            // If obj has no property named fieldName + "Resource", nothing is written for this
            // culture. CultureInfo.GetCultureInfo throws for an unknown culture name.
            if (prop != null)
                ((SPUserResource)(prop.GetValue(obj)))
                    .SetValueForUICulture(System.Globalization.CultureInfo.GetCultureInfo(culture),
                        value);
            // When the culture matches the web's default language, the plain property is also set.
            // For example, web.Language 1031 looks up "de-de", so "de-DE" matches
            // case-insensitively and Title is written too. A web language missing from
            // LocaleId2Culture throws KeyNotFoundException.
            if (prop != null && LocaleId2Culture[web.Language].Equals(culture, StringComparison.CurrentCultureIgnoreCase))
                obj.GetType().GetProperty(fieldName).SetValue(obj, value);
            return value;
        }

        /// <summary>
        /// Reads Description, Group, Id (a content type ID string), Name and optional Translations,
        /// and returns the new content type ID, or the exception text, serialized as a JSON string.
        /// </summary>
        private string CreateContentType()
        {
            var sRes = "";

            try
            {
                //Arguments
                var sDescription = GetFromQuerystring("Description");
                var sGroup = GetFromQuerystring("Group");
                var sId = GetFromQuerystring("Id");
                var sName = GetFromQuerystring("Name");
                var sTranslations = GetFromQuerystring("Translations");

                SPContext.Current.Web.CheckPermissions(SPBasePermissions.ManageLists);
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (var site = new SPSite(SPContext.Current.Web.Site.ID))
                    using (var web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        web.AllowUnsafeUpdates = true;
                        var ct = new SPContentType(new SPContentTypeId(sId), web.ContentTypes, sName);
                        ct.Group = sGroup;
                        ct.Description = sDescription;
                        // The content type is added and saved before translations are applied, so
                        // the resource properties are set on an existing type and then saved
                        // again.
                        web.ContentTypes.Add(ct);
                        ct.Update();
                        web.Update();

                        if (!string.IsNullOrEmpty(sTranslations))
                        {
                            var translations = sTranslations.Deserialize<Translation[]>();
                            foreach (var translation in translations)
                            {
                                // Unlike fields, the target is passed through unchanged, so "Name"
                                // writes NameResource and "Description" writes
                                // DescriptionResource.
                                SetValues(web, translation, ct, translation.Target);
                            }
                            ct.Update();
                            web.Update();
                        }
                        web.AllowUnsafeUpdates = false;
                        sRes = ct.Id.ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                sRes = ex.ToString();
            }
            // Serialize wraps the text in a JSON string literal with quotes and escaping, so even
            // exception text is valid JSON.
            return sRes.Serialize();
        }

        /// <summary>
        /// Returns "" instead of null when the parameter is missing, empty or cannot be read, so
        /// callers can use string methods on the result without null checks.
        /// </summary>
        private string GetFromQuerystring(string sParam)
        {
            string sRes = "";
            try
            {
                sRes = Request.HttpMethod == "POST"
                    ? Request.Form[sParam]
                    : Request.QueryString[sParam];
            }
            catch (Exception)
            {
                sRes = "";
            }

            return string.IsNullOrEmpty(sRes) ? "" : sRes;
        }

        /// <summary>
        /// Maps web.Language values to culture names, used only in the case-insensitive comparison
        /// in SetValue, so mixed-case entries such as "az-Latn-AZ" still match.
        /// </summary>
        private static CultureByLocaleId LocaleId2Culture = new CultureByLocaleId
        {
            {1025U,"ar-sa"},
            { 1026U,"bg-bg"},
            { 1027U,"ca-es"},
            { 1028U,"zh-tw"},
            { 1029U,"cs-cz"},
            { 1030U,"da-dk"},
            { 1031U,"de-de"},
            { 1032U,"el-gr"},
            { 1033U,"en-us"},
            { 1035U,"fi-fi"},
            { 1036U,"fr-fr"},
            { 1037U,"he-il"},
            { 1038U,"hu-hu"},
            { 1040U,"it-it"},
            { 1041U,"ja-jp"},
            { 1042U,"ko-kr"},
            { 1043U,"nl-nl"},
            { 1044U,"nb-no"},
            { 1045U,"pl-pl"},
            { 1046U,"pt-br"},
            { 1048U,"ro-ro"},
            { 1049U,"ru-ru"},
            { 1050U,"hr-hr"},
            { 1051U,"sk-sk"},
            { 1053U,"sv-se"},
            { 1054U,"th-th"},
            { 1055U,"tr-tr"},
            { 1057U,"id-id"},
            { 1058U,"uk-ua"},
            { 1060U,"sl-si"},
            { 1061U,"et-ee"},
            { 1062U,"lv-lv"},
            { 1063U,"lt-lt"},
            { 1066U,"vi-vn"},
            { 1068U,"az-Latn-AZ"},
            { 1069U,"eu-es"},
            { 1071U,"mk-MK"},
            { 1081U,"hi-in"},
            { 1086U,"ms-my"},
            { 1087U,"kk-kz"},
            { 1106U,"cy-GB"},
            { 1110U,"gl-es"},
            { 1164U,"prs-af"},
            { 2052U,"zh-cn"},
            { 2070U,"pt-pt"},
            { 2074U,"sr-latn-rs"},
            { 2108U,"ga-IE"},
            { 3082U,"es-es"},
            { 5146U,"bs-Latn-BA"},
            { 9242U,"sr-latn-rs"},
            { 10266U,"sr-cyrl-rs"},
        };
    }
}
