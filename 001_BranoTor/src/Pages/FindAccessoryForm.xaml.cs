/*
 * Lets the user pick a job accessory by narrowing group and category and then choosing a part ID
 * or a description, and hands the result back through a callback. Each button opens a TreeSelect
 * page built from the cached accessory list, and its chosen value comes back through the matching
 * Set method. The button text holds each selection. The three maps, rebuilt whenever a list is
 * opened, turn that text back into an entry. After every choice ValidateSelection clears any later
 * pick that no longer matches. Submit builds the accessory, invokes the callback and pops the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Objects;
using BranoTor.Extensions;
using BranoTor.Lists;

namespace BranoTor
{
    public partial class FindAccessoryForm : ContentPage
    {
        /// <summary>
        /// The accessory handed to the callback; nothing assigns it before the constructor runs
        /// SetDefaultsAsync, so the buttons start empty, and BuildAccessory creates it on first
        /// submit.
        /// </summary>
        JobAccessoryEntry _accessory;
        Action<JobAccessoryEntry> _callAfter;
        /// <summary>
        /// Accessory list cache filled on the first GetItemsList call and reused by every later
        /// picker.
        /// </summary>
        JobAccessoryList _items;
        BinEntry _bin;
        /// <summary>
        /// Category text to the first entry seen with that category, refilled each time the
        /// category list opens; GetCategorySelection reads it.
        /// </summary>
        Dictionary<string, JobAccessoryEntry> _categoryMap = new Dictionary<string, JobAccessoryEntry>();
        /// <summary>
        /// The part and description maps are refilled by their pickers and reduced by SetInfo to
        /// one entry, so a label resolves only if it was offered by the last list or set by
        /// SetInfo.
        /// </summary>
        Dictionary<string, JobAccessoryEntry> _partMap = new Dictionary<string, JobAccessoryEntry>();
        Dictionary<string, JobAccessoryEntry> _descriptionMap = new Dictionary<string, JobAccessoryEntry>();
        Dictionary<string, int> _unitMap = new Dictionary<string, int>();

        public FindAccessoryForm(Action<JobAccessoryEntry> callAfter)
        {
            InitializeComponent();

            // Each picker button pushes its own TreeSelect page; submit is the only handler that
            // leaves this page.
            btnSubmit.Clicked += BtnSubmit_Clicked;
            btnGroup.Clicked += BtnGroup_Clicked;
            btnCategory.Clicked += BtnCategory_Clicked;
            btnPart.Clicked += BtnPart_Clicked;
            btnDescription.Clicked += BtnDesc_Clicked;

            lblPartId.SetRequired();
            lblPartDescription.SetRequired();
            
            SetDefaultsAsync();
            // The callback is stored after SetDefaultsAsync starts; nothing reads it until submit.
            _callAfter = callAfter;
        }

        /// <summary>
        /// Lazy load: the first caller awaits Globals.getJobAccList, later callers get the same
        /// list object without reloading.
        /// </summary>
        async Task<JobAccessoryList> GetItemsList()
        {
            if (_items == null)
            {
                _items = await Globals.getJobAccList();
            }
            return _items;
        }

        /// <summary>
        /// Shows the current accessory's values, or placeholders when there is none; the group and
        /// category placeholder "-ALL-" matches the no-filter value the pickers test for.
        /// </summary>
        async void SetDefaultsAsync()
        {
            _bin = null;
            //Set fields
            btnGroup.SetInputText(_accessory != null ? _accessory.group : "", "-ALL-");
            btnCategory.SetInputText(_accessory != null ? _accessory.category : "", "-ALL-");
            btnPart.SetInputText(_accessory != null ? _accessory.partID : "", "Select...");
            btnDescription.SetInputText(_accessory != null ? _accessory.description : "", "Select...");
        }

        /// <summary>
        /// TreeSelect callback; a null value means nothing was chosen and leaves every button as it
        /// was.
        /// </summary>
        async Task SetGroup(object newValue)
        {
            if (newValue == null) { return; }
            var str = (string)newValue;
            btnGroup.SetInputText(str, "-ALL-");
            ValidateSelection();
        }

        async void BtnGroup_Clicked(object sender, EventArgs e)
        {

            // Group options are "-ALL-" followed by the groups in the order Globals returns them.
            var groups = Globals.getJobAccGroupList();
            List<string> list = new List<string>();
            list.Add("-ALL-");
            foreach (var group in groups)
            {
                list.Add(group);
            }
            var page = new TreeSelect(SetGroup, false, list);
            page.Title = "Group";
            await this.Navigation.PushAsync(page);
        }

        async Task SetCategory(object newValue)
        {
            if (newValue == null) { return; }
            var str = (string)newValue;
            btnCategory.SetInputText(str, "-ALL-");
            ValidateSelection();
        }

        async void BtnCategory_Clicked(object sender, EventArgs e)
        {
            List<string> list = new List<string>();
            var filter = btnGroup.GetInputText("Select...");
            // Cleared before rebuilding so an old category cannot resolve once the group filter
            // changes.
            _categoryMap.Clear();
            list.Add("-ALL-");

            JobAccessoryEntry allRecord = null;

            _categoryMap.TryAdd("-ALL", allRecord);
            var items = await GetItemsList();
            // Keeps only the first entry of each category within the group filter; e.g. entries
            // (A,X), (A,Y), (B,X) with group A give "-ALL-", X, Y, and X maps to the (A,X) entry.
            foreach (var jobacc in items.jobAccs)
            {
                if (filter.Equals("-ALL-") || filter.Equals(jobacc.group))
                {
                    if (!list.Contains(jobacc.category))
                    {
                        list.Add(jobacc.category);
                        _categoryMap.TryAdd(jobacc.category, jobacc);
                    }
                }
            }
            var page = new TreeSelect(SetCategory, false, list);
            page.Title = "Category";
            await this.Navigation.PushAsync(page);
        }

        /// <summary>
        /// Puts both maps down to this one entry and sets both buttons, so part and description
        /// resolve to the same entry afterwards.
        /// </summary>
        async void SetInfo(JobAccessoryEntry jae)
        {
            _partMap.Clear();
            _descriptionMap.Clear();
            _partMap.TryAdd(jae.partID, jae);
            _descriptionMap.TryAdd(jae.description, jae);
            btnPart.SetInputText(jae.partID, "Select...");
            btnDescription.SetInputText(jae.description, "Select...");
        }

        async Task SetPart(object newValue)
        {
            if (newValue == null) { return; }
            var str = (string)newValue;
            btnPart.SetInputText(str, "Select...");
            // When the chosen part ID resolves to an entry, its description is filled in to match.
            if (GetPartIDSelection() != null)
            {
                SetInfo(GetPartIDSelection());
            }
            ValidateSelection();
        }

        async void BtnPart_Clicked(object sender, EventArgs e)
        {
            List<string> list = new List<string>();
            var filterCategory = btnCategory.GetInputText("Select...");
            var filterGroup = btnGroup.GetInputText("Select...");
            _partMap.Clear();
            var items = await GetItemsList();
            // A linked database list gets an extra one-time option at the top, mapped to a
            // placeholder entry built from zero and the label.
            if (items.dbLinked)
            {
                list.Add("New One-Time Item");
                _partMap.TryAdd("New One-Time Item", new JobAccessoryEntry(0, "New One-Time Item", "", "", "", "", 0, ""));
            }
            foreach (var jobacc in items.jobAccs)
            {

                // An entry is offered when it passes both the category and the group filter, where
                // "-ALL-" lets every value through; duplicate part IDs keep their first entry.
                if ((filterCategory.Equals("-ALL-") || filterCategory.Equals(jobacc.category))
                    && (filterGroup.Equals("-ALL-") || filterGroup.Equals(jobacc.group)))
                {
                    if (!list.Contains(jobacc.partID))
                    {
                        list.Add(jobacc.partID);
                        _partMap.TryAdd(jobacc.partID, jobacc);
                    }
                }
            }
            var page = new TreeSelect(SetPart, false, list);
            page.Title = "Part ID";
            await this.Navigation.PushAsync(page);
        }

        async Task SetDesc(object newValue)
        {
            if (newValue == null) { return; }
            var str = (string)newValue;
            btnDescription.SetInputText(str, "Select...");
            if (GetDescriptionSelection() != null)
            {
                SetInfo(GetDescriptionSelection());
            }
            ValidateSelection();
        }

        /// <summary>
        /// Description choices are narrowed like parts, and also by the current part text, which
        /// passes every part only when it equals the empty string.
        /// </summary>
        async void BtnDesc_Clicked(object sender, EventArgs e)
        {
            List<string> list = new List<string>();
            var filterCategory = btnCategory.GetInputText("Select...");
            var filterGroup = btnGroup.GetInputText("Select...");
            var filterPart = btnPart.GetInputText("Select...");
            _descriptionMap.Clear();
            var items = await GetItemsList();
            foreach (var jobacc in items.jobAccs)
            {
                if ((filterCategory.Equals("-ALL-") || filterCategory.Equals(jobacc.category))
                    && (filterGroup.Equals("-ALL-") || filterGroup.Equals(jobacc.group))
                    && (filterPart.Equals("") || filterPart.Equals(jobacc.partID)))
                {
                    if (!list.Contains(jobacc.description))
                    {
                        list.Add(jobacc.description);
                        _descriptionMap.TryAdd(jobacc.description, jobacc);
                    }
                }
            }
            var page = new TreeSelect(SetDesc, false, list);
            page.Title = "Description";
            await this.Navigation.PushAsync(page);
        }

        /// <summary>
        /// Cascades from group to category to part to description: each check compares the next
        /// selection's entry with the current button text and clears that selection, and the ones
        /// after it, when they no longer agree.
        /// </summary>
        async Task ValidateSelection()
        {
            if (!string.IsNullOrEmpty(btnGroup.GetInputText("-ALL-")) && GetCategorySelection() != null && GetCategorySelection().group != btnGroup.GetInputText("Select..."))
            {
                btnCategory.SetInputText("", "-ALL-");
            }
            // A part is cleared, along with its description, when its category differs from the
            // category text, or when a specific group is set and the part's group differs.
            if (!string.IsNullOrEmpty(btnCategory.GetInputText("-ALL-")) && GetPartIDSelection() != null)
            {
                if (GetPartIDSelection().category != btnCategory.GetInputText("Select...") ||
                    (!btnGroup.GetInputText("Select...").Equals("-ALL-") && !GetPartIDSelection().group.Equals(btnGroup.GetInputText("Select...")))
                    )
                {
                    btnPart.SetInputText("", "Select...");
                    btnDescription.SetInputText("", "Select...");
                }
            }
            // The description is cleared when its entry belongs to a different part ID from the
            // one selected.
            if (!string.IsNullOrEmpty(btnPart.GetInputText("Select...")) && GetDescriptionSelection() != null && GetDescriptionSelection().partID != GetPartIDSelection().partID)
            {
                btnDescription.SetInputText("", "Select...");
            }
        }

        JobAccessoryEntry GetDescriptionSelection()
        {
            return GetEntry(_descriptionMap, btnDescription.GetInputText("Select..."));
        }

        JobAccessoryEntry GetPartIDSelection()
        {
            return GetEntry(_partMap, btnPart.GetInputText("Select..."));
        }

        JobAccessoryEntry GetCategorySelection()
        {
            return GetEntry(_categoryMap, btnCategory.GetInputText("Select..."));
        }

        /// <summary>
        /// Returns default(T), which is null for entries, when the map is missing or the key is
        /// absent, so a label typed or left from an older list yields no entry instead of throwing.
        /// </summary>
        T GetEntry<T>(Dictionary<string, T> map, string key)
        {
            if (map == null || !map.ContainsKey(key))
            {
                return default(T);
            }
            return map[key];
        }
        /// <summary>
        /// Copies only masterID and description; a description that resolves to an entry takes its
        /// master ID, otherwise the button text is kept with master ID 0. It always returns true,
        /// so submit always closes the page.
        /// </summary>
        async Task<bool> BuildAccessory()
        {
            if(_accessory == null)
            {
                _accessory = new JobAccessoryEntry();
            }
            if (GetDescriptionSelection() != null)
            {
                _accessory.masterID = GetDescriptionSelection().masterID;
                _accessory.description = GetDescriptionSelection().description;
            }
            else
            {
                _accessory.masterID = 0;
                _accessory.description = btnDescription.GetInputText("Select...");
            }
            if (_callAfter != null)
            {
                _callAfter.Invoke(_accessory);
            }
            return true;
        }

        private async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            if (await BuildAccessory())
            {
                await Navigation.PopAsync();
            }
        }
    }
}
