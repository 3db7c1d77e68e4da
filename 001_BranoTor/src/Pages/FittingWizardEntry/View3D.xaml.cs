using System.Threading.Tasks;
using Xamarin.Forms;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor
{
    // The server's four drawings of a fitting: top, side, end and isometric.
    public partial class View3D : ContentPage
    {
        public View3D()
        {
            InitializeComponent();
        }

        public async Task Init(Fitting f, string title, string titleSuffix = "")
        {
            Title = title + titleSuffix;
            Popup.ShowLoading("Generating View");
            // The loading popup stays up until all four image views have been given to the server
            // call.
            await Server.Get3DView(f, imgTop, imgSide, imgEnd, imgIso);
            Popup.HideLoading();
        }
    }
}
