using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using Newtonsoft.Json.Linq;

namespace FileClassifierOpenXml
{
    /// <summary>
    /// Stamps classification labels into Office Open XML documents (.docx, .xlsx, .pptx) as
    /// custom document properties, and reads them back. Response: 0 success, 1 failure, 2 access
    /// denied; ActionId 17 (classification).
    /// </summary>
    public class ClassifyOpenXmlFile
    {
        private const string UserDefinedProperties = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

        static ClassifyOpenXmlFile()
        {
            // The programs load this library from ..\lib by path; its dependencies lie beside it.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(ClassifyOpenXmlFile).Assembly.Location), new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }

        private static OpenXmlPackage Open(string file, bool editable)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".xlsx":
                    return SpreadsheetDocument.Open(file, editable);
                case ".pptx":
                    return PresentationDocument.Open(file, editable);
                default:
                    return WordprocessingDocument.Open(file, editable);
            }
        }

        public JObject AddCustomProps(string file, JObject props)
        {
            JObject result = new JObject { { "Response", 1L }, { "ActionId", 17L } };
            try
            {
                using (OpenXmlPackage document = Open(file, true))
                {
                    CustomFilePropertiesPart part = document.GetPartsOfType<CustomFilePropertiesPart>().FirstOrDefault();
                    if (part == null)
                    {
                        part = document is SpreadsheetDocument ? ((SpreadsheetDocument)document).AddCustomFilePropertiesPart()
                            : document is PresentationDocument ? ((PresentationDocument)document).AddCustomFilePropertiesPart()
                            : ((WordprocessingDocument)document).AddCustomFilePropertiesPart();
                        part.Properties = new Properties();
                    }
                    foreach (JProperty prop in props.Properties())
                    {
                        CustomDocumentProperty existing = part.Properties.Elements<CustomDocumentProperty>().FirstOrDefault(p => p.Name == prop.Name);
                        if (existing != null)
                        {
                            existing.Remove();
                        }
                        int nextId = part.Properties.Elements<CustomDocumentProperty>().Select(p => p.PropertyId.Value).DefaultIfEmpty(1).Max() + 1;
                        part.Properties.AppendChild(new CustomDocumentProperty { FormatId = UserDefinedProperties, PropertyId = nextId, Name = prop.Name, VTLPWSTR = new VTLPWSTR(prop.Value.ToString()) });
                    }
                    part.Properties.Save();
                }
                result["Response"] = 0L;
            }
            catch (UnauthorizedAccessException)
            {
                result["Response"] = 2L;
            }
            catch (Exception e)
            {
                result["Error"] = e.Message;
            }
            return result;
        }

        public JObject ReadCustomProps(string file)
        {
            JObject labels = new JObject();
            using (OpenXmlPackage document = Open(file, false))
            {
                CustomFilePropertiesPart part = document.GetPartsOfType<CustomFilePropertiesPart>().FirstOrDefault();
                if (part != null && part.Properties != null)
                {
                    foreach (CustomDocumentProperty prop in part.Properties.Elements<CustomDocumentProperty>())
                    {
                        labels[prop.Name.Value] = prop.InnerText;
                    }
                }
            }
            return labels;
        }
    }
}
