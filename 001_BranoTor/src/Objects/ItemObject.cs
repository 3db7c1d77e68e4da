/*
 * A bindable row of an item list: each property setter stores the value and raises PropertyChanged
 * under that property's own name, so bound cells refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BranoTor.Enums;

namespace BranoTor.Objects
{
	// A row of an item list (ItemCell / FittingCell).
	public class ItemObject : INotifyPropertyChanged
	{
		string item, qty, description, barcode, key;
		ItemType type;

		public event PropertyChangedEventHandler PropertyChanged;

		public string Item { get { return item; } set { Set(ref item, value); } }
		public string Qty { get { return qty; } set { Set(ref qty, value); } }
		public string Description { get { return description; } set { Set(ref description, value); } }
		public string Barcode { get { return barcode; } set { Set(ref barcode, value); } }
		public string Key { get { return key; } set { Set(ref key, value); } }
		public ItemType Type { get { return type; } set { Set(ref type, value); } }

		/// <summary>
		/// CallerMemberName supplies the calling property's name, so setting Qty raises "Qty";
		/// there is no equality check, so assigning an unchanged value still raises the event.
		/// </summary>
		void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			field = value;
			OnPropertyChanged(name);
		}

		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
