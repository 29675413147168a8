/*
 * One translation item: Target names the property to localize, and Translations maps culture names
 * to text, starting as an empty dictionary.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OnPrem.BLL
{
    public class Translation
    {
        [XmlAttribute("target")]
        public string Target { get; set; }

        [XmlAttribute("translations")]
        public Dictionary<string, string> Translations { get; set; }

        public Translation()
        {
            Translations = new Dictionary<string, string>();
        }
    }
}
