using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using OpenMcdf;

namespace FileClassifierDSO
{
    /// <summary>
    /// Stamps classification labels into the binary Office formats (.doc, .xls, .ppt: compound
    /// files) as user-defined document properties, the second section of the
    /// DocumentSummaryInformation property set, and reads them back. Response: 0 success, 1
    /// failure, 2 access denied; ActionId 17 (classification).
    /// </summary>
    public class ClassifyDSOFile
    {
        private const string StreamName = "\u0005DocumentSummaryInformation";
        private static readonly Guid DocSummaryInformation = new Guid("D5CDD502-2E9C-101B-9397-08002B2CF9AE");
        private static readonly Guid UserDefinedProperties = new Guid("D5CDD505-2E9C-101B-9397-08002B2CF9AE");
        private const ushort VT_I2 = 2, VT_I4 = 3, VT_LPSTR = 0x1E, VT_LPWSTR = 0x1F;
        private const int CodePageUnicode = 1200;

        static ClassifyDSOFile()
        {
            // The programs load this library from ..\lib by path; its dependencies lie beside it.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(ClassifyDSOFile).Assembly.Location), new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }

        public JObject AddCustomProps(string file, JObject props)
        {
            JObject result = new JObject { { "Response", 1L }, { "ActionId", 17L } };
            try
            {
                using (RootStorage root = RootStorage.Open(file, FileMode.Open))
                {
                    byte[] firstSection;
                    Dictionary<string, string> labels = Read(root, out firstSection);
                    foreach (JProperty prop in props.Properties())
                    {
                        labels[prop.Name] = prop.Value.ToString();
                    }
                    if (root.ContainsEntry(StreamName))
                    {
                        root.Delete(StreamName);
                    }
                    byte[] stream = Write(firstSection, labels);
                    using (CfbStream output = root.CreateStream(StreamName))
                    {
                        output.Write(stream, 0, stream.Length);
                    }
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
            using (RootStorage root = RootStorage.OpenRead(file))
            {
                byte[] firstSection;
                foreach (KeyValuePair<string, string> label in Read(root, out firstSection))
                {
                    labels[label.Key] = label.Value;
                }
            }
            return labels;
        }

        /// <summary>
        /// The user-defined properties by name; firstSection is the property set's first section
        /// as it stands (an empty one when the stream is absent).
        /// </summary>
        private static Dictionary<string, string> Read(RootStorage root, out byte[] firstSection)
        {
            Dictionary<string, string> labels = new Dictionary<string, string>();
            firstSection = BitConverter.GetBytes(8L);
            CfbStream stream;
            if (!root.TryOpenStream(StreamName, out stream))
            {
                return labels;
            }
            byte[] data;
            using (stream)
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                data = copy.ToArray();
            }
            int sets = BitConverter.ToInt32(data, 24);
            for (int i = 0; i < sets; i++)
            {
                Guid fmtid = new Guid(SubArray(data, 28 + 20 * i, 16));
                int offset = BitConverter.ToInt32(data, 44 + 20 * i);
                int size = BitConverter.ToInt32(data, offset);
                if (fmtid == DocSummaryInformation)
                {
                    firstSection = SubArray(data, offset, size);
                }
                else if (fmtid == UserDefinedProperties)
                {
                    ReadSection(data, offset, labels);
                }
            }
            return labels;
        }

        private static void ReadSection(byte[] data, int section, Dictionary<string, string> labels)
        {
            int count = BitConverter.ToInt32(data, section + 4);
            Dictionary<int, int> offsets = new Dictionary<int, int>();
            for (int i = 0; i < count; i++)
            {
                offsets[BitConverter.ToInt32(data, section + 8 + 8 * i)] = section + BitConverter.ToInt32(data, section + 12 + 8 * i);
            }
            Encoding codePage = offsets.ContainsKey(1) && BitConverter.ToInt16(data, offsets[1] + 4) == CodePageUnicode ? Encoding.Unicode : Encoding.GetEncoding(1252);
            if (!offsets.ContainsKey(0))
            {
                return;
            }
            Dictionary<int, string> names = new Dictionary<int, string>();
            int position = offsets[0];
            int entries = BitConverter.ToInt32(data, position);
            position += 4;
            for (int i = 0; i < entries; i++)
            {
                int id = BitConverter.ToInt32(data, position);
                int length = BitConverter.ToInt32(data, position + 4);
                int bytes = codePage == Encoding.Unicode ? length * 2 : length;
                names[id] = codePage.GetString(data, position + 8, bytes).TrimEnd('\0');
                position += 8 + (codePage == Encoding.Unicode ? Pad4(bytes) : bytes);
            }
            foreach (KeyValuePair<int, string> name in names)
            {
                if (!offsets.ContainsKey(name.Key))
                {
                    continue;
                }
                int value = offsets[name.Key];
                ushort type = BitConverter.ToUInt16(data, value);
                int size = BitConverter.ToInt32(data, value + 4);
                if (type == VT_LPWSTR)
                {
                    labels[name.Value] = Encoding.Unicode.GetString(data, value + 8, size * 2).TrimEnd('\0');
                }
                else if (type == VT_LPSTR)
                {
                    labels[name.Value] = codePage.GetString(data, value + 8, size).TrimEnd('\0');
                }
                else if (type == VT_I4)
                {
                    labels[name.Value] = size.ToString();
                }
            }
        }

        /// <summary>
        /// The DocumentSummaryInformation stream: the first section as given and a user-defined
        /// section (Unicode code page, a dictionary, string values).
        /// </summary>
        private static byte[] Write(byte[] firstSection, Dictionary<string, string> labels)
        {
            List<KeyValuePair<int, byte[]>> properties = new List<KeyValuePair<int, byte[]>>();
            properties.Add(new KeyValuePair<int, byte[]>(1, Concat(BitConverter.GetBytes(VT_I2), new byte[2], BitConverter.GetBytes((short)CodePageUnicode), new byte[2])));
            MemoryStream dictionary = new MemoryStream();
            Append(dictionary, BitConverter.GetBytes(labels.Count));
            int id = 2;
            foreach (KeyValuePair<string, string> label in labels)
            {
                byte[] name = Encoding.Unicode.GetBytes(label.Key + "\0");
                Append(dictionary, BitConverter.GetBytes(id), BitConverter.GetBytes(name.Length / 2), name, new byte[Pad4(name.Length) - name.Length]);
                byte[] text = Encoding.Unicode.GetBytes(label.Value + "\0");
                properties.Add(new KeyValuePair<int, byte[]>(id, Concat(BitConverter.GetBytes(VT_LPWSTR), new byte[2], BitConverter.GetBytes(text.Length / 2), text, new byte[Pad4(text.Length) - text.Length])));
                id++;
            }
            properties.Insert(0, new KeyValuePair<int, byte[]>(0, dictionary.ToArray()));

            MemoryStream section = new MemoryStream();
            int headerSize = 8 + 8 * properties.Count;
            int offset = headerSize;
            MemoryStream values = new MemoryStream();
            List<byte[]> header = new List<byte[]>();
            foreach (KeyValuePair<int, byte[]> property in properties)
            {
                header.Add(Concat(BitConverter.GetBytes(property.Key), BitConverter.GetBytes(offset)));
                Append(values, property.Value, new byte[Pad4(property.Value.Length) - property.Value.Length]);
                offset = headerSize + (int)values.Length;
            }
            Append(section, BitConverter.GetBytes(headerSize + (int)values.Length), BitConverter.GetBytes(properties.Count));
            foreach (byte[] entry in header)
            {
                Append(section, entry);
            }
            Append(section, values.ToArray());

            MemoryStream stream = new MemoryStream();
            Append(stream, BitConverter.GetBytes((ushort)0xFFFE), BitConverter.GetBytes((ushort)0), BitConverter.GetBytes(0x00020006), new byte[16], BitConverter.GetBytes(2));
            Append(stream, DocSummaryInformation.ToByteArray(), BitConverter.GetBytes(68));
            Append(stream, UserDefinedProperties.ToByteArray(), BitConverter.GetBytes(68 + firstSection.Length));
            Append(stream, firstSection, section.ToArray());
            return stream.ToArray();
        }

        private static int Pad4(int length)
        {
            return (length + 3) / 4 * 4;
        }

        private static byte[] SubArray(byte[] data, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, start, part, 0, length);
            return part;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream stream = new MemoryStream();
            Append(stream, parts);
            return stream.ToArray();
        }

        private static void Append(Stream stream, params byte[][] parts)
        {
            foreach (byte[] part in parts)
            {
                stream.Write(part, 0, part.Length);
            }
        }
    }
}
