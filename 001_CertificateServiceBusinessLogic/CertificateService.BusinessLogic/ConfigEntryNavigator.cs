/*
 * Navigators edit a CA's settings tree, each holding a cleaned path and a Tree shared with the
 * navigators created from it. Reads go through Tree.Find and hand back copies of arrays. Writes
 * pass through Normalize and then Tree.FindOrCreate, and mark the tree Changed. Before each
 * lookup, Tree compares the authority's current text with the text it last synced and parses it
 * again when they differ and nothing is pending. Commit serializes the whole tree with WriteNode
 * into the XML that Parse and ReadValue read, so the Type names written must match the cases
 * ReadValue knows.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using CertificateService.BusinessEntities;
    using CryptoPro.Configuration;
    using CryptoPro.Native;

    /// <summary>
    /// The registry-like settings tree of a CA, kept as XML text in
    /// <see cref="Authority.RunningSettings"/> or <see cref="Authority.ConfiguredSettings"/>
    /// (chosen by <see cref="ConfigEntrySource"/>). Nodes are named by backslash-separated paths
    /// (case-insensitive, as in the registry) and hold typed values: int, long, string, string[],
    /// byte[] and bool. Changes stay in memory, shared by every navigator made from the same one by
    /// <see cref="CreateNavigator"/>, until <see cref="Commit"/> writes the whole tree back.
    /// The unnamed entry of a node that has no stored value lists the names of its sub-nodes
    /// (null when the node does not exist).
    /// </summary>
    /// <example>
    /// <code>
    /// &lt;Settings&gt;
    ///   &lt;Value Name="CAType" Type="Int32"&gt;0&lt;/Value&gt;
    ///   &lt;Node Name="CSP"&gt;&lt;Value Name="Provider" Type="String"&gt;...&lt;/Value&gt;&lt;/Node&gt;
    ///   &lt;Value Name="CRLPublicationURLs" Type="String[]"&gt;&lt;Item&gt;...&lt;/Item&gt;&lt;/Value&gt;
    /// &lt;/Settings&gt;
    /// </code>
    /// </example>
    public class ConfigEntryNavigator : IConfigEntryNavigator
    {
        private readonly Tree tree;
        /// <summary>
        /// Already cleaned by Combine: backslash-joined, with no empty, leading or trailing
        /// segments; the empty string is the root.
        /// </summary>
        private readonly string path;

        /// <summary>
        /// The running settings of the authority, from its root node: the settings of the
        /// service as it runs now.
        /// </summary>
        public ConfigEntryNavigator(Authority authority)
            : this(authority, string.Empty, ConfigEntrySource.Running)
        {
        }

        /// <summary>
        /// Each call parses the authority's text into a new Tree, so navigators made by separate
        /// constructor calls do not see each other's uncommitted changes. A null or empty path
        /// means the root, and "\\CSP\\" becomes "CSP".
        /// </summary>
        public ConfigEntryNavigator(Authority authority, string path, ConfigEntrySource source)
        {
            Guard.IsNotNull(authority, "authority");

            this.tree = new Tree(authority, source);
            this.path = Combine(string.Empty, path);
        }

        private ConfigEntryNavigator(Tree tree, string path)
        {
            this.tree = tree;
            this.path = path;
        }

        /// <summary>
        /// Which of the two trees of the authority this navigator edits.
        /// </summary>
        public ConfigEntrySource Source
        {
            get { return this.tree.Source; }
        }

        /// <summary>
        /// The path of this navigator's node from the root of the tree.
        /// </summary>
        public string Path
        {
            get { return this.path; }
        }

        /// <summary>
        /// Writes the whole tree, with every change made through this navigator or any navigator
        /// sharing its tree, back to the authority.
        /// </summary>
        public void Commit()
        {
            this.tree.Commit();
        }

        /// <summary>
        /// A stored value under the name wins. Only a null or empty name with no stored unnamed
        /// value yields the sub-node names, in the case-insensitive order of the SortedDictionary.
        /// A missing node or any other missing entry gives null.
        /// </summary>
        public object GetPropertyValueOrDefault(string nodePath, string entryName)
        {
            Node node = this.tree.Find(Combine(this.path, nodePath));
            if (node == null)
            {
                return null;
            }

            object value;
            if (node.Values.TryGetValue(entryName ?? string.Empty, out value))
            {
                // Arrays are cloned, so a caller that changes the returned byte[] or string[]
                // cannot alter the tree without SetPropertyValue.
                return Copy(value);
            }

            if (string.IsNullOrEmpty(entryName))
            {
                return node.Children.Values.Select(c => c.Name).ToArray();
            }

            return null;
        }

        public void SetPropertyValue(string nodePath, string entryName, object value)
        {
            string fullPath = Combine(this.path, nodePath);
            string name = entryName ?? string.Empty;
            // A null value removes the entry and never creates nodes. Changed is set only when
            // something was actually removed, and a node left empty stays in the tree.
            if (value == null)
            {
                Node existing = this.tree.Find(fullPath);
                if (existing != null && existing.Values.Remove(name))
                {
                    this.tree.Changed = true;
                }

                return;
            }

            // Normalize runs before FindOrCreate, so an unsupported type throws before any missing
            // node is added to the tree.
            object stored = Normalize(value, name);
            Node node = this.tree.FindOrCreate(fullPath);
            node.Values[name] = stored;
            // Set even when the new value equals the old one, so Commit writes it either way.
            this.tree.Changed = true;
        }

        /// <summary>
        /// The new navigator shares this tree, so a Commit through either one writes the changes
        /// made through both.
        /// </summary>
        public IConfigEntryNavigator CreateNavigator(string path)
        {
            return new ConfigEntryNavigator(this.tree, Combine(this.path, path));
        }

        /// <summary>
        /// Works on this navigator's own node: GetValue("X") is GetPropertyValueOrDefault("", "X"),
        /// and a null or empty name lists the sub-node names.
        /// </summary>
        object ISettingsNavigator.GetValue(string name)
        {
            return this.GetPropertyValueOrDefault(string.Empty, name);
        }

        void ISettingsNavigator.SetValue(string name, object value)
        {
            this.SetPropertyValue(string.Empty, name, value);
        }

        public override string ToString()
        {
            // A leading "!" marks the running tree: the running navigator at "CSP" prints "!CSP",
            // and the configured one prints "CSP".
            return (this.tree.Source == ConfigEntrySource.Running ? "!" : string.Empty) + this.path;
        }

        private static string Combine(string basePath, string relativePath)
        {
            // Empty segments vanish: Combine("CSP\\", "\\Keys\\\\A") gives "CSP\\Keys\\A", and
            // Combine("", null) gives "".
            IEnumerable<string> parts = Split(basePath).Concat(Split(relativePath));
            return string.Join("\\", parts.ToArray());
        }

        private static IEnumerable<string> Split(string path)
        {
            return string.IsNullOrEmpty(path)
                ? Enumerable.Empty<string>()
                : path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Brings a value to one of the stored types; anything else is refused.
        /// </summary>
        private static object Normalize(object value, string entryName)
        {
            if (value is int || value is long || value is string || value is bool)
            {
                return value;
            }

            var bytes = value as byte[];
            if (bytes != null)
            {
                // Incoming arrays are cloned, so later changes by the caller do not reach the
                // tree.
                return bytes.Clone();
            }

            var strings = value as string[];
            if (strings != null)
            {
                return strings.Clone();
            }

            var collection = value as StringCollection;
            if (collection != null)
            {
                // StringCollection implements only the non-generic IEnumerable, so it needs its
                // own case; the next case catches lists and other sequences of strings.
                return collection.Cast<string>().ToArray();
            }

            var enumerableStrings = value as IEnumerable<string>;
            if (enumerableStrings != null)
            {
                return enumerableStrings.ToArray();
            }

            // Enums are stored as int; Convert.ToInt32 throws OverflowException for an enum value
            // outside the int range.
            if (value is Enum)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            if (value is byte || value is sbyte || value is short || value is ushort)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            if (value is uint)
            {
                // The bit pattern is kept, so 4294967295u is stored as -1; ulong values above
                // long.MaxValue likewise become negative longs.
                return unchecked((int)(uint)value);
            }

            if (value is ulong)
            {
                return unchecked((long)(ulong)value);
            }

            // Reached for types such as double, decimal or DateTime; nothing is stored.
            throw new ArgumentException(
                string.Format(CultureInfo.InvariantCulture, "Тип значения {0} параметра \"{1}\" не поддерживается", value.GetType().Name, entryName),
                "value");
        }

        private static object Copy(object value)
        {
            // Arrays are the only mutable stored values; ints, longs, bools and strings are
            // returned as they are.
            var array = value as Array;
            return array != null ? array.Clone() : value;
        }

        /// <summary>
        /// A node of the tree: its values and its sub-nodes, both named case-insensitively.
        /// </summary>
        private sealed class Node
        {
            public Node(string name)
            {
                this.Name = name;
                // Case-insensitive keys let "csp" and "CSP" reach the same node, which keeps the
                // name it was first created or read with. Sorting also fixes the order in which
                // WriteNode writes entries.
                this.Values = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                this.Children = new SortedDictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            }

            public string Name { get; private set; }

            public SortedDictionary<string, object> Values { get; private set; }

            public SortedDictionary<string, Node> Children { get; private set; }
        }

        /// <summary>
        /// The tree shared by a navigator and the navigators created from it.
        /// </summary>
        private sealed class Tree
        {
            private const string RootElement = "Settings";
            private const string NodeElement = "Node";
            private const string ValueElement = "Value";
            private const string ItemElement = "Item";
            private const string NameAttribute = "Name";
            private const string TypeAttribute = "Type";

            private readonly Authority authority;
            private Node root;

            /// <summary>
            /// The text the tree was last read from or written to; when the authority holds other
            /// text and nothing is pending here, the tree is read again.
            /// </summary>
            private string syncedText;

            /// <summary>
            /// Parsing happens here, so malformed stored text makes the navigator constructor
            /// throw.
            /// </summary>
            public Tree(Authority authority, ConfigEntrySource source)
            {
                this.authority = authority;
                this.Source = source;
                this.Load();
            }

            public ConfigEntrySource Source { get; private set; }

            /// <summary>
            /// True while changes are pending. It stops Refresh from reloading, so uncommitted
            /// edits survive, and any text written to the authority meanwhile is replaced at the
            /// next Commit.
            /// </summary>
            public bool Changed { get; set; }

            private string StoredText
            {
                get
                {
                    return this.Source == ConfigEntrySource.Running
                        ? this.authority.RunningSettings
                        : this.authority.ConfiguredSettings;
                }

                set
                {
                    if (this.Source == ConfigEntrySource.Running)
                    {
                        this.authority.RunningSettings = value;
                    }
                    else
                    {
                        this.authority.ConfiguredSettings = value;
                    }
                }
            }

            /// <summary>
            /// An empty path gives the root. The first missing segment gives null, and nothing is
            /// created.
            /// </summary>
            public Node Find(string fullPath)
            {
                this.Refresh();
                Node node = this.root;
                foreach (string part in Split(fullPath))
                {
                    if (!node.Children.TryGetValue(part, out node))
                    {
                        return null;
                    }
                }

                return node;
            }

            /// <summary>
            /// Creates each missing segment in turn: "A\\B" on an empty tree adds A under the root,
            /// then B under A.
            /// </summary>
            public Node FindOrCreate(string fullPath)
            {
                this.Refresh();
                Node node = this.root;
                foreach (string part in Split(fullPath))
                {
                    Node child;
                    if (!node.Children.TryGetValue(part, out child))
                    {
                        child = new Node(part);
                        node.Children.Add(part, child);
                    }

                    node = child;
                }

                return node;
            }

            /// <summary>
            /// Writes even when Changed is false. Storing the same text in syncedText keeps the
            /// next Refresh from parsing again what was just written.
            /// </summary>
            public void Commit()
            {
                string text = this.Serialize();
                this.StoredText = text;
                this.syncedText = text;
                this.Changed = false;
            }

            private void Refresh()
            {
                // Two null texts count as equal, so a tree loaded from a null setting is not
                // parsed again.
                if (!this.Changed && !string.Equals(this.syncedText, this.StoredText, StringComparison.Ordinal))
                {
                    this.Load();
                }
            }

            /// <summary>
            /// Replaces the whole in-memory tree. It runs only from the constructor or when nothing
            /// is pending.
            /// </summary>
            private void Load()
            {
                string text = this.StoredText;
                this.root = Parse(text);
                this.syncedText = text;
                this.Changed = false;
            }

            private static Node Parse(string text)
            {
                var root = new Node(string.Empty);
                // Null or empty stored text is an empty tree, not an error.
                if (string.IsNullOrEmpty(text))
                {
                    return root;
                }

                // Whitespace is kept, so string values read back with their leading and trailing
                // spaces.
                var document = new XmlDocument { PreserveWhitespace = true };
                document.LoadXml(text);
                // LoadXml throws XmlException for text that is not XML; well-formed XML with
                // another root element is refused here.
                if (document.DocumentElement == null || document.DocumentElement.Name != RootElement)
                {
                    throw new InvalidDataException("Неверный формат настроек центра сертификации");
                }

                ReadNode(document.DocumentElement, root);
                return root;
            }

            private static void ReadNode(XmlElement element, Node node)
            {
                foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                {
                    // A missing Name attribute gives the empty string, which is the unnamed entry.
                    string name = child.GetAttribute(NameAttribute);
                    if (child.Name == NodeElement)
                    {
                        var sub = new Node(name);
                        // The indexer is used rather than Add, so a repeated name in any letter
                        // case replaces the earlier node or value instead of throwing.
                        node.Children[name] = sub;
                        ReadNode(child, sub);
                    }
                    else if (child.Name == ValueElement)
                    {
                        node.Values[name] = ReadValue(child);
                    }
                }
            }

            private static object ReadValue(XmlElement element)
            {
                string text = element.InnerText;
                // The cases are the Type.Name values that WriteNode writes for the six types
                // Normalize can store, so every committed tree reads back.
                switch (element.GetAttribute(TypeAttribute))
                {
                    case "Int32":
                        return XmlConvert.ToInt32(text);
                    case "Int64":
                        return XmlConvert.ToInt64(text);
                    case "Boolean":
                        return XmlConvert.ToBoolean(text);
                    case "Byte[]":
                        return Convert.FromBase64String(text);
                    case "String[]":
                        // Only Item children count; other text or elements inside the value are
                        // ignored.
                        return element.ChildNodes.OfType<XmlElement>()
                            .Where(e => e.Name == ItemElement)
                            .Select(e => e.InnerText)
                            .ToArray();
                    case "String":
                        return text;
                    default:
                        throw new InvalidDataException("Неизвестный тип значения настройки: " + element.GetAttribute(TypeAttribute));
                }
            }

            private string Serialize()
            {
                // Entitize writes line breaks inside values as character references, so they
                // survive being read back.
                var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.Entitize };
                var builder = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(builder, settings))
                {
                    writer.WriteStartElement(RootElement);
                    WriteNode(writer, this.root);
                    writer.WriteEndElement();
                }

                return builder.ToString();
            }

            private static void WriteNode(XmlWriter writer, Node node)
            {
                // Values are written before sub-nodes, each group in the order of its
                // SortedDictionary.
                foreach (KeyValuePair<string, object> pair in node.Values)
                {
                    writer.WriteStartElement(ValueElement);
                    writer.WriteAttributeString(NameAttribute, pair.Key);
                    object value = pair.Value;
                    writer.WriteAttributeString(TypeAttribute, value.GetType().Name);
                    var strings = value as string[];
                    var bytes = value as byte[];
                    if (strings != null)
                    {
                        foreach (string item in strings)
                        {
                            // A null item is written as empty, so it reads back as "".
                            writer.WriteElementString(ItemElement, item ?? string.Empty);
                        }
                    }
                    else if (bytes != null)
                    {
                        writer.WriteString(Convert.ToBase64String(bytes));
                    }
                    else if (value is bool)
                    {
                        // XmlConvert writes "true" or "false", which XmlConvert.ToBoolean in
                        // ReadValue accepts; Convert.ToString would write "True", which it
                        // rejects.
                        writer.WriteString(XmlConvert.ToString((bool)value));
                    }
                    else
                    {
                        // Int and long are written with the invariant culture, matching the
                        // XmlConvert parsing on read.
                        writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }

                    writer.WriteEndElement();
                }

                foreach (Node child in node.Children.Values)
                {
                    writer.WriteStartElement(NodeElement);
                    writer.WriteAttributeString(NameAttribute, child.Name);
                    WriteNode(writer, child);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
