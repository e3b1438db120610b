// Stand-in for ADSI's IIS provider (System.DirectoryServices), compiled in off Windows only.
// The IIS metabase is MetaBase.xml beside the program, one <Key Location="W3SVC/1" Class="IIsWebServer" ... />
// element per key; attributes other than Location and Class are the key's properties.
// IIS://SERVER/LOCATION binds only when SERVER is this machine or localhost.
using System;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
	public class DirectoryEntry : IDisposable
	{
		string _path;
		XmlDocument _metaBase;

		public DirectoryEntry(string path)
		{
			_path = path;
		}

		DirectoryEntry(string path, XmlDocument metaBase)
		{
			_path = path;
			_metaBase = metaBase;
		}

		static string MetaBaseFile
		{
			get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DirectoryEntry).Assembly.Location), "MetaBase.xml"); }
		}

		string Location
		{
			get
			{
				Match m = Regex.Match(_path, @"^IIS://([^/]+)/(.+)$");
				if (!m.Success || !CMRC.StandIn.IsThisMachine(m.Groups[1].Value))
					throw new COMException("The path was not found: " + _path);
				return m.Groups[2].Value;
			}
		}

		// the key's element; throws as ADSI does when the key is not there
		XmlElement Key
		{
			get
			{
				string location = Location;
				if (_metaBase == null)
				{
					_metaBase = new XmlDocument();
					_metaBase.Load(MetaBaseFile);
				}
				foreach (XmlElement key in _metaBase.DocumentElement.ChildNodes)
					if (key.GetAttribute("Location") == location)
						return key;
				throw new COMException("The path was not found: " + _path);
			}
		}

		public string Path
		{
			get { return _path; }
		}

		public string Name
		{
			get { return _path.Substring(_path.LastIndexOf('/') + 1); }
		}

		public string SchemaClassName
		{
			get { return Key.GetAttribute("Class"); }
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		public PropertyCollection Properties
		{
			get { return new PropertyCollection(Key); }
		}

		/// <summary>
		/// This stub saves the whole metabase file, including keys that Children.Add or Remove
		/// changed, whereas ADSI commits only this entry's cached properties.
		/// </summary>
		public void CommitChanges()
		{
			Key.OwnerDocument.Save(MetaBaseFile);
		}

		// records the call on the key as a property named after the method
		public object Invoke(string methodName, params object[] args)
		{
			Key.SetAttribute(methodName, string.Join(",", args));
			CommitChanges();
			return null;
		}

		/// <summary>
		/// Does nothing in this stub, while the real DirectoryEntry releases its ADSI object.
		/// </summary>
		public void Dispose()
		{
		}

		public class DirectoryEntries : IEnumerable
		{
			DirectoryEntry _parent;

			internal DirectoryEntries(DirectoryEntry parent)
			{
				_parent = parent;
			}

			public IEnumerator GetEnumerator()
			{
				string prefix = _parent.Key.GetAttribute("Location") + "/";
				ArrayList children = new ArrayList();
				foreach (XmlElement key in _parent._metaBase.DocumentElement.ChildNodes)
				{
					string location = key.GetAttribute("Location");
					if (location.StartsWith(prefix) && location.IndexOf('/', prefix.Length) == -1)
						children.Add(new DirectoryEntry(_parent._path + location.Substring(prefix.Length - 1), _parent._metaBase));
				}
				return children.GetEnumerator();
			}

			public DirectoryEntry Add(string name, string schemaClassName)
			{
				XmlElement key = _parent._metaBase.CreateElement("Key");
				key.SetAttribute("Location", _parent.Key.GetAttribute("Location") + "/" + name);
				key.SetAttribute("Class", schemaClassName);
				_parent._metaBase.DocumentElement.AppendChild(key);
				return new DirectoryEntry(_parent._path + "/" + name, _parent._metaBase);
			}

			// removes the key and the keys below it at once
			public void Remove(DirectoryEntry entry)
			{
				string location = entry.Key.GetAttribute("Location");
				XmlNodeList keys = _parent._metaBase.DocumentElement.ChildNodes;
				for (int i = keys.Count - 1; i >= 0; i--)
					if (((XmlElement)keys[i]).GetAttribute("Location") == location || ((XmlElement)keys[i]).GetAttribute("Location").StartsWith(location + "/"))
						keys[i].ParentNode.RemoveChild(keys[i]);
				_parent.CommitChanges();
			}
		}
	} // DirectoryEntry

	public class PropertyCollection
	{
		XmlElement _key;

		internal PropertyCollection(XmlElement key)
		{
			_key = key;
		}

		public PropertyValueCollection this[string propertyName]
		{
			get { return new PropertyValueCollection(_key, propertyName); }
		}
	} // PropertyCollection

	public class PropertyValueCollection
	{
		XmlElement _key;
		string _name;

		internal PropertyValueCollection(XmlElement key, string name)
		{
			_key = key;
			_name = name;
		}

		public object Value
		{
			get { return _key.HasAttribute(_name) ? _key.GetAttribute(_name) : null; }
			// This stub stores every value as text, so AuthFlags or AccessRead read back as
			// strings, unlike ADSI, which keeps the property's type.
			set { _key.SetAttribute(_name, Convert.ToString(value)); }
		}

		public object this[int index]
		{
			get { return Value; }
		}
	} // PropertyValueCollection
}
