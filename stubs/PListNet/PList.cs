// Stand-in for the PListNet package (PListNet, PListNet.Nodes): only the members the program calls,
// handing the file format on to plist-cil (Claunia.PropertyList).
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;
using PListNet.Nodes;

namespace PListNet
{
	public enum PListFormat { Xml }

	public class PNode { }

	public static class PList
	{
		public static PNode Load(Stream stream) => ToNode(PropertyListParser.Parse(stream));

		/// <summary>
		/// The format argument is ignored and XML is always written; PListNet also writes binary.
		/// </summary>
		public static void Save(PNode rootNode, Stream stream, PListFormat format) => PropertyListParser.SaveAsXml(ToObject(rootNode), stream);

		static PNode ToNode(NSObject o)
		{
			switch (o)
			{
				case NSDictionary d:
					var node = new DictionaryNode();
					foreach (var pair in d) node.Add(pair.Key, ToNode(pair.Value));
					return node;
				case NSString s: return new StringNode(s.Content);
				case NSNumber n when n.isInteger(): return new IntegerNode(n.ToLong());
				// Arrays, booleans, reals, dates and data load as a bare PNode here, whereas
				// PListNet has a node type for each.
				default: return new PNode();
			}
		}

		static NSObject ToObject(PNode node)
		{
			switch (node)
			{
				case DictionaryNode d:
					var dict = new NSDictionary();
					foreach (var pair in d) dict.Add(pair.Key, ToObject(pair.Value));
					return dict;
				case StringNode s: return new NSString(s.Value);
				case IntegerNode i: return new NSNumber(i.Value);
				default: throw new InvalidDataException("Unsupported plist node.");
			}
		}
	}
}

namespace PListNet.Nodes
{
	public class DictionaryNode : PNode, IEnumerable<KeyValuePair<string, PNode>>
	{
		readonly Dictionary<string, PNode> items = new Dictionary<string, PNode>();

		public PNode this[string key] { get => items[key]; set => items[key] = value; }

		public void Add(string key, PNode value) => items.Add(key, value);

		public IEnumerator<KeyValuePair<string, PNode>> GetEnumerator() => items.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class StringNode : PNode
	{
		public StringNode(string value) { Value = value; }
		public string Value { get; set; }
	}

	public class IntegerNode : PNode
	{
		public IntegerNode(long value) { Value = value; }
		public long Value { get; set; }
	}
}
