/*
 * A string-to-string dictionary that XmlSerializer can handle: the inner Dictionary is ignored,
 * and its entries are exposed as an array of sdEntry elements with key and value attributes,
 * rebuilt on each read and loaded on deserialization.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Extensions;

namespace BranoTor.Utilities{
	[XmlRootAttribute("stringDictionary")]
	public class StringDictionary{
		Dictionary<string,string>mEntry=new Dictionary<string,string>();

		[XmlElement("sdEntry")]
		public sdEntry[] AsArray{
			get{
				int i=0;
				sdEntry[] arr=new sdEntry[mEntry.Count];
				foreach (KeyValuePair<string,string> kvp in mEntry){
					arr[i]=new sdEntry(kvp.Key,kvp.Value);
					i++;
				}
				return arr;
			}
			// Clears first, so assigning replaces all entries; null leaves it empty, and a
			// repeated key in the array throws ArgumentException from Add.
			set{
				mEntry.Clear();
				if(value==null)return;
				for(int i=0;i<value.Length;i++){
					mEntry.Add(value[i].Key, value[i].Value);
				}
			}
		}

		public StringDictionary(){}

		public string this[string key]{
			get{
				return mEntry[key];
			}
			set{
				mEntry[key]=value;
			}
		}

		/// <summary>
		/// Returns and replaces the live inner dictionary, not a copy.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string,string> Entry{
			get{return mEntry;}
			set{mEntry=value;}
		}

		public void Add(string key,string value){
			mEntry.Add(key,value);
		}

		public void TryAdd(string key, string value)
		{
			mEntry.TryAdd(key, value, false);
		}

		public bool ContainsKey(string key){
			return mEntry.ContainsKey(key);
		}

		public class sdEntry
		{
			[XmlAttributeAttribute("key")]
			public string Key;
			[XmlAttributeAttribute("value")]
			public string Value;

			public sdEntry(){ }
			public sdEntry(string key, string value){
				this.Key=key;this.Value=value;
			}
		}
	}
}
