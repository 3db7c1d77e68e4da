/*
 * Checks small extension helpers on their own: a Button's placeholder text versus its input value,
 * null-safe Trim, case-insensitive Contains, TryAdd with a replace flag, enum name formatting and
 * parsing, and that a cloned StringDictionary changes independently of its source.
 */
using System.Collections.Generic;
using BranoTor.Enums;
using BranoTor.Extensions;
using BranoTor.Utilities;
using Xamarin.Forms;
using Xunit;

namespace BranoTor.Tests
{
	public class RuleTests
	{
		[Fact]
		public void ExtensionsKeepThePlaceholderTrimNullsAndAddOrReplace()
		{
			var button = new Button();
			button.SetInputText("");
			Assert.Equal("Select...", button.Text);
			Assert.Equal("", button.GetInputText());
			// The button shows -ALL-, and GetInputText, when asked with Select... as the
			// placeholder, returns -ALL- as a real value.
			button.SetInputText("", "-ALL-");
			Assert.Equal("-ALL-", button.GetInputText("Select..."));

			Assert.Equal("", ((string)null).Trim(true));
			Assert.True("Pipe Fitting".Contains("FIT", true));

			var map = new Dictionary<string, int> { { "a", 1 } };
			Assert.False(map.TryAdd("a", 2));
			Assert.Equal(1, map["a"]);
			Assert.True(map.TryAdd("a", 3, true));
			Assert.Equal(3, map["a"]);

			Assert.Equal("Job Transmitted", NotificationType.JobTransmitted.Name().StructureString());
			Assert.Equal(ItemType.Asset, "Asset".GetEnum<ItemType>());

			var original = new StringDictionary();
			original.TryAdd("[Size]", "4");
			var copy = original.Clone();
			copy["[Size]"] = "6";
			Assert.Equal("4", original["[Size]"]);
		}
	}
}
