/*
 * Adds a thumbnail and a number to ItemObject, raising a property-change notification through
 * OnPropertyChanged whenever either is set.
 */
using Xamarin.Forms;

using BranoTor.Extensions;

namespace BranoTor.Objects
{
	public class FittingObject : ItemObject
	{
		int number;

		public ImageSource Thumb
		{
			get { return thumb; }
			set {
				thumb = value;
				OnPropertyChanged("Thumb");
			}
		}
		ImageSource thumb;

		public int Number
		{
			get
			{
				return number;
			}
			set
			{
				number = value;
                OnPropertyChanged("Number");
			}
		}
	}
}
