using System.Threading.Tasks;

using BranoTor.Extensions;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;
using BranoTor.Enums;
using Xamarin.Forms;

namespace BranoTor
{
    // Implemented as part of the Globals class, and is provided as a convenient
    // abstraction for UI classes which retrieve and display data from the server.
    public interface ViContextInterface
    {
        /// <summary>
        /// Shows page p using the given transition direction; callers can await it.
        /// </summary>
        Task switchScreen(Page p, Direction dir);

        void popCurrentScreen();

        /// <summary>
        /// Pair with popCurrentScreenWithBackStop rather than popCurrentScreen.
        /// </summary>
        Task switchScreenWithBackStop(Page p);

        void popCurrentScreenWithBackStop();

        /**
         * Opens one of the optional modules as a popup
         * Does not pop the current screen
         * Module must be one of the optional modules, as it casts screen directly to a popup
         * @param p
         */
        void setModule(Page p);

        void setFocusCustom(int vID);

        /// <summary>
        /// Takes a view id, as setFocusCustom does.
        /// </summary>
        void setFocus(int vID);
    }
}
