/*
 * Models a named setting that holds two typed values, Local and Remote, each of which can be an
 * int, long, string or bool, and can be serialized with protobuf through the ProtoMember tags.
 * CommonSettingValue keeps one backing slot per type and exposes the active one through Value,
 * parsing any input from its string form into the slot chosen by Type. CommonSetting forwards
 * change notifications from the two values it creates in its constructor, so the derived Deleted
 * and UpdateRequired properties are announced again when Status or a value changes. UpdateRequired
 * is true whenever Local and Remote differ by type, active value or status.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using PropertyChanged;
using NLog;
using ProtoBuf;

namespace CommonSettings
{
   /// <summary>
   /// Protobuf tags 1 to 5 on the members below identify fields on the wire. Deleted and
   /// UpdateRequired carry no tag and are computed from Local and Remote, so they are not
   /// serialized.
   /// </summary>
   [ProtoContract]
   [Table("CommonSetting")]
   public class CommonSetting : INotifyPropertyChanged
   {
      private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
      private int _id;
      private CommonSettingValue _local;
      private string _name = "";
      private CommonSettingValue _remote;
      private bool _resetOnUpdate;

      /// <summary>
      /// Both values exist from construction on, so Local and Remote are not null on a new setting
      /// and the derived properties can read them at once. The handler attached here keeps the
      /// Deleted and UpdateRequired notifications in step with edits made inside these two
      /// instances.
      /// </summary>
      public CommonSetting()
      {
         Local = new CommonSettingValue();
         Remote = new CommonSettingValue();
         Local.PropertyChanged += OnPeerSettingValuePropertyChanged;
         Remote.PropertyChanged += OnPeerSettingValuePropertyChanged;
      }

      public CommonSetting(string name) : this()
      {
         Name = name;
      }

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Reads only the status of Local; a Remote marked Deleted does not count.
      /// </summary>
      public bool Deleted
      {
         get
         {
            return Local.Status == CommonSettingValue.CommonSettingValueStatus.Deleted;
         }
      }

      [ProtoMember(1)]
      public virtual int ID
      {
         get
         {
            return _id;
         }
         set
         {
            if (_id == value)
               return;
            _id = value;
            OnPropertyChanged();
         }
      }

      [ProtoMember(3)]
      public CommonSettingValue Local
      {
         get
         {
            return _local;
         }
         set
         {
            // Equals is the content comparison of CommonSettingValue, so assigning a different
            // instance with the same type, value and status keeps the old instance and raises
            // nothing.
            if (Equals(_local, value))
               return;
            _local = value;
            OnPropertyChanged(nameof(Deleted));
            OnPropertyChanged(nameof(UpdateRequired));
            OnPropertyChanged();
         }
      }

      [ProtoMember(2)]
      public string Name
      {
         get
         {
            return _name;
         }
         set
         {
            if (string.Equals(_name, value, StringComparison.Ordinal))
               return;
            _name = value;
            OnPropertyChanged();
         }
      }

      [ProtoMember(4)]
      public CommonSettingValue Remote
      {
         get
         {
            return _remote;
         }
         set
         {
            if (Equals(_remote, value))
               return;
            _remote = value;
            OnPropertyChanged(nameof(UpdateRequired));
            OnPropertyChanged();
         }
      }

      [ProtoMember(5)]
      public bool ResetOnUpdate
      {
         get
         {
            return _resetOnUpdate;
         }
         set
         {
            if (_resetOnUpdate == value)
               return;
            _resetOnUpdate = value;
            OnPropertyChanged();
         }
      }

      /// <summary>
      /// Compares type, active value and status. For example, Local Int 5 Current against Remote
      /// Int 5 Unknown gives true, because the statuses differ.
      /// </summary>
      public bool UpdateRequired
      {
         get
         {
            return !Local.Equals(Remote);
         }
      }

      /// <summary>
      /// Copies only Name, ResetOnUpdate and the content of Local. ID stays 0, and Remote keeps its
      /// default: an empty String value with Unknown status.
      /// </summary>
      public CommonSetting CloneLocal()
      {
         var clone = new CommonSetting
         {
            Name = Name,
            ResetOnUpdate = ResetOnUpdate
         };
         clone.Local.Copy(Local);
         return clone;
      }

      /// <summary>
      /// Copies into the existing Local and Remote instances instead of replacing them, so the
      /// listeners attached in the constructor keep receiving changes. Name and ID are left
      /// unchanged.
      /// </summary>
      public void Merge(CommonSetting otherSetting)
      {
         Local.Copy(otherSetting.Local);
         Remote.Copy(otherSetting.Remote);
         ResetOnUpdate = otherSetting.ResetOnUpdate;
      }

      /// <summary>
      /// Assigns a fresh clone, so later changes to the source's Local do not reach this setting.
      /// </summary>
      public void MergeLocal(CommonSetting commonSetting)
      {
         Local = commonSetting.Local.Clone();
      }

      /// <summary>
      /// Takes the other setting's Local, not its Remote, as this setting's Remote.
      /// </summary>
      public void MergeRemote(CommonSetting clientSetting)
      {
         Remote = clientSetting.Local.Clone();
      }

      public override string ToString()
      {
         return string.Format("Name={0},Local=({1}),Remote=({2})", Name, Local, Remote);
      }

      protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }

      /// <summary>
      /// Any change inside either value can alter UpdateRequired, so it is always announced again;
      /// Deleted depends only on Status.
      /// </summary>
      [SuppressPropertyChangedWarnings]
      private void OnPeerSettingValuePropertyChanged(object sender,
         PropertyChangedEventArgs propertyChangedEventArgs)
      {
         if (propertyChangedEventArgs.PropertyName == nameof(CommonSettingValue.Status))
         {
            OnPropertyChanged(nameof(Deleted));
         }
         OnPropertyChanged(nameof(UpdateRequired));
      }
   }

   /// <summary>
   /// Holds one backing field per supported type. Type selects the field that Value reads and
   /// writes, and changing Type zeroes the other fields.
   /// </summary>
   [ProtoContract]
   public class CommonSettingValue : INotifyPropertyChanged
   {
      public enum CommonSettingType
      {
         Int = 1,
         Long = 2,
         String = 3,
         Boolean = 4
      }

      /// <summary>
      /// Numbering starts at 1, so Current is 2 and Deleted is 3; a new value starts as Unknown.
      /// </summary>
      public enum CommonSettingValueStatus
      {
         Unknown = 1,
         Current,
         Deleted
      }

      private bool _bool;
      private CommonSettingType _type = CommonSettingType.String;
      private int _int;
      private long _long;

      private CommonSettingValueStatus _status = CommonSettingValueStatus.Unknown;

      private string _string = "";

      public event PropertyChangedEventHandler PropertyChanged;
      [ProtoMember(4)]
      public bool BoolValue
      {
         get
         {
            return _bool;
         }
         set
         {
            if (_bool == value)
               return;
            _bool = value;
            // Value is derived from this slot, so listeners bound to Value are notified as well;
            // the other typed setters follow the same pattern.
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged();
         }
      }

      [ProtoMember(5)]
      public int IntValue
      {
         get
         {
            return _int;
         }
         set
         {
            if (_int == value)
               return;
            _int = value;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged();
         }
      }

      [ProtoMember(2)]
      public long LongValue
      {
         get
         {
            return _long;
         }
         set
         {
            if (_long == value)
               return;
            _long = value;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged();
         }
      }


      [ProtoMember(7)]
      public CommonSettingValueStatus Status
      {
         get
         {
            return _status;
         }
         set
         {
            if (_status == value)
               return;
            _status = value;
            OnPropertyChanged();
         }
      }

      [ProtoMember(3)]
      public string StringValue
      {
         get
         {
            return _string;
         }
         set
         {
            if (string.Equals(_string, value, StringComparison.Ordinal))
            {
               return;
            }
            _string = value;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged();
         }
      }

      [ProtoMember(1)]
      public CommonSettingType Type
      {
         get
         {
            return _type;
         }
         set
         {
            if (_type == value)
               return;
            _type = value;
            // The other slots are cleared before any notification goes out. For example, switching
            // from String "abc" to Int leaves StringValue "" and IntValue at whatever it held
            // before.
            ClearExcept(value);
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged();
         }
      }

      public object Value
      {
         get
         {
            switch (Type)
            {
               case CommonSettingType.Int:
                  return IntValue;
               case CommonSettingType.Long:
                  return LongValue;
               case CommonSettingType.String:
                  return StringValue;
               case CommonSettingType.Boolean:
                  return BoolValue;
               default:
                  return null;
            }
         }
         set
         {
            // The early exit compares boxed objects. An Int holding 5 that is given a long 5 is
            // therefore not equal and goes on to the parse below, which still stores 5.
            if (Equals(Value, value))
               return;

            // Null becomes an empty string, which fails every parse: Int and Long fall back to 0,
            // Boolean to false, and String stores "".
            if (value == null)
               value = "";

            // Every input goes through its string form, so non-numeric or out-of-range text, such
            // as "3000000000" for Int, yields 0 instead of an exception.
            var str = value.ToString();
            switch (Type)
            {
               case CommonSettingType.Int:
                  int intValue;
                  intValue = int.TryParse(str, out intValue) ? intValue : 0;
                  IntValue = intValue;
                  break;
               case CommonSettingType.Long:
                  long longValue;
                  longValue = long.TryParse(str, out longValue) ? longValue : 0;
                  LongValue = longValue;
                  break;
               case CommonSettingType.String:
                  StringValue = str;
                  break;
               case CommonSettingType.Boolean:
                  bool boolValue;
                  // bool.TryParse accepts only true/false text regardless of case, so "1" or "yes"
                  // gives false.
                  boolValue = bool.TryParse(str, out boolValue) && boolValue;
                  BoolValue = boolValue;
                  break;
               default:
                  // Reached only when Type holds a number outside the enum, for example through a
                  // cast.
                  throw new ArgumentOutOfRangeException();
            }
            OnPropertyChanged();
         }
      }

      public CommonSettingValue Clone()
      {
         var result = new CommonSettingValue();
         result.Copy(this);
         return result;
      }

      /// <summary>
      /// The order matters. Type goes first so that ClearExcept runs and the parse uses the new
      /// type, then Value, then Status. For example, when copying Int 42 into a default value,
      /// Type=Int clears the string slot and Value parses "42" into IntValue 42.
      /// </summary>
      public void Copy(CommonSettingValue otherValue)
      {
         Type = otherValue.Type;
         Value = otherValue.Value;
         Status = otherValue.Status;
      }

      public override bool Equals(object obj)
      {
         if (obj == null)
         {
            return false;
         }
         if (ReferenceEquals(this, obj))
         {
            return true;
         }
         // Requires an exact type match, so an instance of a subclass never equals an instance of
         // the base class.
         if (obj.GetType() != GetType())
         {
            return false;
         }
         return Equals((CommonSettingValue) obj);
      }

      public override int GetHashCode()
      {
         // unchecked lets the multiplication by 397 wrap on overflow instead of throwing in a
         // checked build.
         unchecked
         {
            var hashCode = (int) Type;
            hashCode = (hashCode*397) ^ LongValue.GetHashCode();
            hashCode = (hashCode*397) ^ (StringValue != null ? StringValue.GetHashCode() : 0);
            hashCode = (hashCode*397) ^ BoolValue.GetHashCode();
            return hashCode;
         }
      }

      public override string ToString()
      {
         return string.Format("Type={0},Value={1},Status={2}", Type, Value, Status);
      }

      /// <summary>
      /// Value boxes only the active slot, so equality ignores the inactive slots.
      /// </summary>
      protected bool Equals(CommonSettingValue other)
      {
         return Type == other.Type
                && (
                   Value == null && other.Value == null
                   || (Value != null && Value.Equals(other.Value))
                )
                && Status == other.Status;
      }

      protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }

      /// <summary>
      /// Resets go through the properties, so each cleared slot raises its own change event and a
      /// Value change event.
      /// </summary>
      private void ClearExcept(CommonSettingType type)
      {
         if (type != CommonSettingType.Int)
            IntValue = 0;
         if (type != CommonSettingType.Long)
            LongValue = 0;
         if (type != CommonSettingType.String)
            StringValue = "";
         if (type != CommonSettingType.Boolean)
            BoolValue = false;
      }
   }
}
