/*
 * Tests CommonSettingValue and CommonSetting in memory. They cover how Value converts by Type,
 * equality and hashing, and how UpdateRequired, Deleted and PropertyChanged follow the Local and
 * Remote values. They also cover what the merges and CloneLocal copy, and that a protobuf-net
 * round trip keeps a setting.
 */
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using Xunit;
using SettingType = CommonSettings.CommonSettingValue.CommonSettingType;
using SettingStatus = CommonSettings.CommonSettingValue.CommonSettingValueStatus;

namespace CommonSettings.Tests
{
	public class CommonSettingTests
	{
		/// <summary>
		/// Unparsable text reads back as the type's default (0, 0L, false), "yes" is not a Boolean,
		/// and a String takes the number's text.
		/// </summary>
		[Theory]
		[InlineData(SettingType.Int, "42", 42)]
		[InlineData(SettingType.Int, "forty", 0)]
		[InlineData(SettingType.Long, "9000000000", 9000000000L)]
		[InlineData(SettingType.Long, "many", 0L)]
		[InlineData(SettingType.Boolean, "True", true)]
		[InlineData(SettingType.Boolean, "yes", false)]
		[InlineData(SettingType.String, 42, "42")]
		public void ValueIsReadAndWrittenByType(SettingType type, object input, object expected)
		{
			var value = new CommonSettingValue { Type = type, Value = input };
			Assert.Equal(expected, value.Value);
		}

		[Fact]
		public void AValueThatChangedTypeHashesLikeAnEqualOne()
		{
			// The value is first set to text, then Type switches to Long; nothing left from "text"
			// may show in Equals or GetHashCode.
			var changed = new CommonSettingValue { Value = "text" };
			changed.Type = SettingType.Long;
			changed.Value = 5L;
			var fresh = new CommonSettingValue { Type = SettingType.Long, Value = 5L };

			Assert.Equal(fresh, changed);
			// Equal values must hash alike, or dictionaries and sets keyed on them treat the two
			// as different.
			Assert.Equal(fresh.GetHashCode(), changed.GetHashCode());
		}

		[Fact]
		public void UpdateRequiredFollowsWhetherLocalAndRemoteDiffer()
		{
			var setting = new CommonSetting("Test");
			var other = new CommonSetting("Test") { ResetOnUpdate = true };
			other.Local.Value = "new";
			// A fresh setting has equal default Local and Remote values, so nothing needs
			// updating.
			Assert.False(setting.UpdateRequired);

			setting.MergeRemote(other);
			Assert.True(setting.UpdateRequired);
			setting.MergeLocal(other);
			Assert.False(setting.UpdateRequired);

			other.Remote.Value = "newer";
			// Merge must carry over both the other setting's Remote value and its ResetOnUpdate,
			// as the assertions below check.
			setting.Merge(other);
			Assert.True(setting.UpdateRequired);
			Assert.Equal("newer", setting.Remote.Value);
			Assert.True(setting.ResetOnUpdate);
		}

		[Fact]
		public void DeletedFollowsTheLocalStatus()
		{
			var setting = new CommonSetting("Test");
			// A deleted Remote alone does not mark the setting deleted.
			setting.Remote.Status = SettingStatus.Deleted;
			Assert.False(setting.Deleted);
			setting.Local.Status = SettingStatus.Deleted;
			Assert.True(setting.Deleted);
		}

		[Fact]
		public void CloneLocalCopiesNameResetOnUpdateAndLocalOnly()
		{
			var setting = new CommonSetting("Test") { ID = 7, ResetOnUpdate = true };
			setting.Local.Type = SettingType.Int;
			setting.Local.Value = 5;
			setting.Remote.Value = "remote";

			var clone = setting.CloneLocal();
			Assert.Equal("Test", clone.Name);
			Assert.True(clone.ResetOnUpdate);
			Assert.Equal(setting.Local, clone.Local);
			// NotSame proves the clone's Local is a separate object, so editing one can't change
			// the other.
			Assert.NotSame(setting.Local, clone.Local);
			Assert.Equal(new CommonSettingValue(), clone.Remote);
			// The ID is not carried over and stays 0.
			Assert.Equal(0, clone.ID);
		}

		[Fact]
		public void PropertyChangedNamesWhatAPeerValueChangeAffects()
		{
			var setting = new CommonSetting("Test");
			var names = new List<string>();
			setting.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

			// A Local value change must raise UpdateRequired on the owning setting but not
			// Deleted; only the Local status change below must raise Deleted.
			setting.Local.Value = "local";
			Assert.Contains("UpdateRequired", names);
			Assert.DoesNotContain("Deleted", names);
			names.Clear();
			setting.Remote.Value = "remote";
			Assert.Contains("UpdateRequired", names);
			names.Clear();
			setting.Local.Status = SettingStatus.Deleted;
			Assert.Contains("Deleted", names);
		}

		[Fact]
		public void ProtobufKeepsNameValuesAndResetOnUpdate()
		{
			var setting = new CommonSetting("Test") { ResetOnUpdate = true };
			setting.Local.Type = SettingType.Long;
			setting.Local.Value = 9000000000L;
			setting.Local.Status = SettingStatus.Current;
			setting.Remote.Value = "remote";
			setting.Remote.Status = SettingStatus.Deleted;

			using (var stream = new MemoryStream())
			{
				Serializer.Serialize(stream, setting);
				// Without rewinding, Deserialize starts at the end of the stream and reads an
				// empty message.
				stream.Position = 0;
				var copy = Serializer.Deserialize<CommonSetting>(stream);
				Assert.Equal("Test", copy.Name);
				Assert.Equal(setting.Local, copy.Local);
				Assert.Equal(setting.Remote, copy.Remote);
				Assert.True(copy.ResetOnUpdate);
			}
		}
	}
}
