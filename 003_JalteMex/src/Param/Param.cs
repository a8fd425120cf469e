/*
 * Defines editable parameter objects for binding to a UI through the MVVM toolkit's observable and
 * validating base. Each object carries a value, save, short and long names and a hint. Numeric
 * parameters also keep an optional lower and upper bound, each a value plus a comparison string,
 * and turn them into limit text that is added to the tooltip. In ParamI and ParamF, writing Text
 * runs ValidateMe, which calls Validate to parse and check the text and then decides what goes
 * into Value, while reading Text rebuilds it from Value. The boolean, string and choice types only
 * map Value to display text, and ParamC keeps its selected item and Value in step through the enum
 * list given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace JalteMex.Param
{
    public partial class ParamBase<T> : ObservableValidator
    {
        /// <summary>
        /// Backing store for the base Value; ParamS, ParamB and ParamC hide Value with their own
        /// property, so code going through those types does not touch this field.
        /// </summary>
        private T param_;

        /// <summary>
        /// Plain get and set with no change notification; the numeric types and ParamOn, ParamWet
        /// and ParamTFString use it as is.
        /// </summary>
        public virtual T Value
        {
            get { return param_; }
            set { param_ = value; }
        }

        public string NameShort { get; set; } = "";
        public string NameSave { get; set; } = "";
        public string Hint { get; set; } = "";
        /// <summary>
        /// The base tooltip is the hint alone; ParamNumber overrides it to add the limit text.
        /// </summary>
        public virtual string ToolTip => Hint;

        /// <summary>
        /// Generates a NameLong property that raises change notification, unlike the other name
        /// properties.
        /// </summary>
        [ObservableProperty]
        private string nameLong;
    }

    public partial class ParamNumber<T> : ParamBase<T> where T : IComparable
    {
        /// <summary>
        /// Lower bound; it is only used together with MinComp.
        /// </summary>
        private T minVal_;
        public T MinVal { get { return minVal_; } set { minVal_ = value; } }
        /// <summary>
        /// ValidateLimit checks only "&gt;=" and "&gt;" here; null turns off both the check and
        /// this side of Limit, and any other string is shown in Limit but not checked.
        /// </summary>
        private string? minComp_;
        public string? MinComp { get { return minComp_; } set { minComp_ = value; } }

        private T maxVal_;
        public T MaxVal { get { return maxVal_; } set { maxVal_ = value; } }
        /// <summary>
        /// ValidateLimit checks only "&lt;=" and "&lt;" here, with the same handling of null and
        /// other strings as MinComp.
        /// </summary>
        private string? maxComp_;
        public string? MaxComp { get { return maxComp_; } set { maxComp_ = value; } }


        /// <summary>
        /// Stores the value without checking it against the given bounds.
        /// </summary>
        public ParamNumber(T aValue, string aSave, string aShort, string aLong, string aHint, T minVal, string minComp, T maxVal, string maxComp)
        {
            Value = aValue;
            NameSave = aSave;
            NameShort = aShort;
            NameLong = aLong;
            MinVal = minVal;
            MinComp = minComp;
            MaxVal = maxVal;
            MaxComp = maxComp;
            Hint = aHint;
        }

        /// <summary>
        /// Same as the constructor above, with the four bound fields taken from a ParamLimits
        /// object.
        /// </summary>
        public ParamNumber(T aValue, string aSave, string aShort, string aLong, string aHint, ParamLimits<T> paramLim)
        {
            Value = aValue;
            NameSave = aSave;
            NameShort = aShort;
            NameLong = aLong;
            MinVal = paramLim.MinVal;
            MinComp = paramLim.MinComp;
            MaxVal = paramLim.MaxVal;
            MaxComp = paramLim.MaxComp;
            Hint = aHint;
        }

        /// <summary>
        /// Copies each name, the hint, Value and the four bound fields of prev.
        /// </summary>
        public ParamNumber(ParamNumber<T> prev)
        {
            Value = prev.Value;
            NameSave = prev.NameSave;
            NameShort = prev.NameShort;
            NameLong = prev.NameLong;
            MinVal = prev.MinVal;
            MinComp = prev.MinComp;
            MaxVal = prev.MaxVal;
            MaxComp = prev.MaxComp;
            Hint = prev.Hint;
        }

        public string Limit
        {
            get
            {
                // Example: MinComp ">=", MinVal 0, MaxComp "<", MaxVal 10 gives "X >= 0, X < 10";
                // with only MaxComp set it gives "X < 10", and with neither it is empty.
                string sStr = "";
                sStr += MinComp != null ? $"X {MinComp} {MinVal}" : "";
                sStr += MinComp != null && MaxComp != null ? ", " : "";
                sStr += MaxComp != null ? $"X {MaxComp} {MaxVal}" : "";
                return sStr;
            }
        }

        public override string ToolTip
        {
            get
            {
                string s = "";
                s += Hint;
                // The limit goes on a new line only when a hint comes before it, so Hint "Rate"
                // with limit "X > 0" gives "Rate" and "X > 0" on two lines, and an empty hint
                // gives just "X > 0".
                s += Limit != "" ? (s != "" ? "\n" + Limit : Limit) : "";
                return s;
            }
        }

        /// <summary>
        /// Replaces the bounds only; the current Value is not checked against them.
        /// </summary>
        public void Limits(ParamLimits<T> paramLim)
        {
            MinVal = paramLim.MinVal;
            MinComp = paramLim.MinComp;
            MaxVal = paramLim.MaxVal;
            MaxComp = paramLim.MaxComp;
        }

        /// <summary>
        /// Returns "" when the value meets MinComp and MaxComp (a side with no comparison is not
        /// checked), else a message naming the limits.
        /// </summary>
        public string ValidateLimit(T value)
        {
            // Each side compares with CompareTo; for example MinComp ">" with MinVal 0 rejects 0
            // because CompareTo returns 0, while ">=" would accept it.
            bool ok = MinComp switch { ">=" => value.CompareTo(MinVal) >= 0, ">" => value.CompareTo(MinVal) > 0, _ => true }
                && MaxComp switch { "<=" => value.CompareTo(MaxVal) <= 0, "<" => value.CompareTo(MaxVal) < 0, _ => true };
            return ok ? "" : $"Value out of range: {Limit}";
        }

        public string Validate(string strValue)
        {
            T value = default;
            // An empty text is reported before any parsing, so it never reaches Value.
            if (strValue.Length == 0 || strValue == string.Empty)
                return "Value is required!";
            try
            {
                // Any exception from Parse, including an overflow when the number does not fit T,
                // becomes the format message; for an int T, "3,7" is read as 3.7 and converted to
                // 4.
                value = Parse(strValue);
            }
            catch
            {
                return "Incorrect numeric format!";
            }

            string res = ValidateLimit(value);
            // Value changes here only when the number is inside the limits; on other results
            // ValidateMe in ParamI and ParamF decides what to store.
            if(res.Length == 0)
                Value = value;
            return res;
        }

        /// <summary>Validate's reading of a number: ',' or '.' as the decimal mark, en-US rules.</summary>
        protected T Parse(string strValue) => (T)Convert.ChangeType(
                    Convert.ToDouble(strValue.Replace(",", "."), CultureInfo.GetCultureInfo("en-US")),
                    typeof(T)
                    );
    }

    /// <summary>
    /// Integer parameter whose Text is checked on each write through ValidateMe.
    /// </summary>
    public class ParamI : ParamNumber<int>
    {
        public ParamI(int aValue, string aSave, string aShort, string aLong, string aHint, int minVal, string minComp, int maxVal, string maxComp)
             : base(aValue, aSave, aShort, aLong, aHint, minVal, minComp, maxVal, maxComp)
        {
            // Setting Text here already runs validation, so a starting value outside the limits is
            // flagged at once.
            Text = Value.ToString();
        }


        public ParamI(int aValue, string aSave, string aShort, string aLong, string hint, ParamLimits<int> paramLim)
            : base(aValue, aSave, aShort, aLong, hint, paramLim)
        {
            Text = Value.ToString();
        }

        public ParamI(ParamI prev) : base(prev)
        {
            // prev.Text is rebuilt from prev.Value, so this writes the same number again and
            // validates it.
            Text = prev.Text;
        }

        private string text_ = "";
        /// <summary>
        /// The validating SetProperty call in the setter makes ObservableValidator run this static
        /// method for each new text.
        /// </summary>
        [CustomValidation(typeof(ParamI), nameof(ValidateMe))]
        public string Text
        {
            get
            {
                // Reading returns Value's text and overwrites text_; for example after writing
                // "abc", Text reads back "-2147483648" because ValidateMe stored int.MinValue.
                text_ = Value.ToString();
                return text_;
            }
            // The third argument makes ObservableValidator validate the new text and record any
            // error message returned by ValidateMe for Text.
            set => SetProperty(ref text_, value, true);
        }


        /// <summary>
        /// Runs Validate and turns its message into a ValidationResult, where an empty message
        /// means success.
        /// </summary>
        public static ValidationResult ValidateMe(string val, ValidationContext context)
        {
            // ObjectInstance is the ParamI whose Text is being set.
            ParamI _this = (ParamI)context.ObjectInstance;

            if (_this != null)
            {
                string msg = _this.Validate(val);
                if (msg == string.Empty)
                    return ValidationResult.Success;
                else
                {
                    // On a failed check Value still changes, except for an empty text. A format
                    // error stores int.MinValue, while an out-of-limit number is stored as Validate
                    // reads it so the field keeps showing it.
                    if (msg != "Value is required!")
                        _this.Value = msg == "Incorrect numeric format!" ? int.MinValue : _this.Parse(val);
                    return new ValidationResult(msg);                    
                }
            }
            return ValidationResult.Success;
        }
    }

    /// <summary>
    /// Double counterpart of ParamI; a text that fails to parse leaves NaN in Value, so Text then
    /// reads back NaN's text.
    /// </summary>
    public class ParamF : ParamNumber<double>
    {
        public ParamF(double aValue, string aSave, string aShort, string aLong, string aHint, double minVal, string minComp, double maxVal, string maxComp) 
            : base(aValue, aSave, aShort, aLong, aHint, minVal, minComp, maxVal, maxComp) 
        {
            // Value.ToString() follows the current culture and may use a comma as decimal mark;
            // Parse accepts that by turning commas into dots.
            Text = Value.ToString();
        }

        public ParamF(double aValue, string aSave, string aShort, string aLong, string aHint, ParamLimits<double> paramLim) 
            : base(aValue, aSave, aShort, aLong, aHint, paramLim) 
        { 
            Text = Value.ToString();
        }

        public ParamF(ParamF prev) : base(prev)
        {
            Text = prev.Text;
        }

        private string text_ = "";
        [CustomValidation(typeof(ParamF), nameof(ValidateMe))]
        public string Text
        {
            get
            {
                text_ = Value.ToString();
                return text_;
            }
            set => SetProperty(ref text_, value, true);
        }


        public static ValidationResult ValidateMe(string val, ValidationContext context)
        {
            // Same flow as in ParamI, with double values.
            ParamF _this = (ParamF)context.ObjectInstance;

            if (_this != null)
            {
                string msg = _this.Validate(val);
                if (msg == string.Empty)
                    return ValidationResult.Success;
                else
                {
                    // An empty text leaves Value; a format error stores NaN, while an out-of-limit
                    // number is stored as Validate reads it.
                    if (msg != "Value is required!")
                        _this.Value = msg == "Incorrect numeric format!" ? double.NaN : _this.Parse(val);
                    return new ValidationResult(msg);
                }
            }
            return ValidationResult.Success;
        }
    }

    public partial class ParamS : ParamBase<string>
    {
        /// <summary>
        /// Generates a notifying Value that hides the base Value, so this type keeps its string
        /// here and not in the base field.
        /// </summary>
        [ObservableProperty]
        private string? _value;

        public ParamS(string aValue, string aSave, string aShort, string aLong, string aHint)
        {
            Value = aValue;
            NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
            Text = Value.ToString();
        }

        public ParamS(ParamS prev)
        {
            Value = prev.Value;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
            Text = prev.Text;
        }

        private string text_ = "";
        public string Text
        {
            get
            {
                // Text is derived from Value on each read; writing Text only stores text_ and
                // raises a change, it does not alter Value.
                text_ = Value.ToString();
                return text_;
            }
            set => SetProperty(ref text_, value);
        }
    }

    public partial class ParamB : ParamBase<bool>
    {
        /// <summary>
        /// As in ParamS, a generated notifying Value hides the base one.
        /// </summary>
        [ObservableProperty]
        private bool _value;

        public ParamB(bool aValue, string aSave, string aShort, string aLong, string aHint)
        {
            Value = aValue;
            NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
            Text = Value.ToString();
        }

        public ParamB(ParamB prev)
        {
            Value = prev.Value;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
            Text = prev.Text;
        }

        private string text_ = "";
        public string Text
        {
            get
            {
                // Reads back Value as "True" or "False"; writing Text does not alter Value.
                text_ = Value.ToString();
                return text_;
            }
            set => SetProperty(ref text_, value);
        }
    }

    /// <summary>
    /// Boolean shown as "On" or "Off"; it uses the base Value, so changing Value raises no change
    /// notification for Value or Text.
    /// </summary>
    public class ParamOn : ParamBase<bool>
    {
        public ParamOn(bool aValue, string aSave, string aShort, string aLong, string aHint)
        {
            Value = aValue;
            NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
            Text = Value ? "On" : "Off";
        }

        public ParamOn(ParamOn prev)
        {
            Value = prev.Value;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
            Text = prev.Text;
        }

        private string text_ = "";
        public string Text
        {
            get
            {
                // Derived from Value on each read; text_ only serves the setter's change check.
                return Value ? "On" : "Off";
            }
            set => SetProperty(ref text_, value);
        }
    }

    /// <summary>
    /// Same pattern as ParamOn, with "Wet" and "Dry".
    /// </summary>
    public class ParamWet : ParamBase<bool>
    {
        public ParamWet(bool aValue, string aSave, string aShort, string aLong, string aHint)
        {
            Value = aValue;
            NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
            Text = Value ? "Wet" : "Dry";
        }

        public ParamWet(ParamWet prev)
        {
            Value = prev.Value;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
            Text = prev.Text;
        }

        private string text_ = "";
        public string Text
        {
            get
            {
                return Value ? "Wet" : "Dry";
            }
            set => SetProperty(ref text_, value);
        }
    }

    /// <summary>
    /// Like ParamOn and ParamWet, but the two display strings are given at construction and are
    /// fixed afterwards.
    /// </summary>
    public class ParamTFString : ParamBase<bool>
    {
        private readonly string trueString_;
        private readonly string falseString_;
        private string text_ = "";
        public ParamTFString(bool aValue, string aSave, string aShort, string aLong, string aHint,            string trueString, string falseString)
        {
            Value = aValue;
            NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
            trueString_ = trueString;
            falseString_ = falseString;
            // Reads the two fields assigned just above, so those assignments have to come first.
            Text = Value ? trueString_ : falseString_;
        }

        public ParamTFString(ParamTFString prev)
        {
            Value = prev.Value;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
            trueString_ = prev.trueString_;
            falseString_ = prev.falseString_;
            Text = prev.Text;
        }

        public string Text
        {
            get
            {
                return Value ? trueString_ : falseString_;
            }
            set => SetProperty(ref text_, value);
        }
    }

    public partial class ParamC : ParamBase<int>
    {
        /// <summary>
        /// Generates a notifying Items; entries are in the same order as intVals_, and Value's
        /// setter relies on this to find the matching entry by index.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Item> items;

        /// <summary>
        /// Selected entry, kept in step with Value whichever of the two is set.
        /// </summary>
        private Item itemsel_;
        public Item SItem    { 
            get { return itemsel_; }
            set {
                itemsel_ = value;
                // Value's setter looks up this Id in intVals_, sets itemsel_ to the entry at that
                // index and raises a change for SItem.
                Value = itemsel_.Id;
            }
        }

        /// <summary>
        /// One choice: Id is the enum value stored in Value, and Val is its display text.
        /// </summary>
        public class Item
        {
            public Enum? Id { get; set; }
            public string? Val { get; set; }
        }

        public string Text
        {
            get
            {
                return SItem.Val;
            }
        }

        /// <summary>
        /// One Item is built per entry of aComboText and paired by index with eArr, so eArr needs
        /// at least as many entries.
        /// </summary>
        public ParamC(Enum aValue, string aSave, string aShort, string aLong, string aHint, string[] aComboText, Enum[] eArr)
		{
            Items = [];
            for (int i = 0; i < aComboText.Length; i++)
                Items.Add(new Item() { Id = eArr[i], Val = aComboText[i] });
            // Must be assigned before SItem and Value are set, because Value's setter searches
            // this array.
            intVals_ = eArr;

            // Array.IndexOf compares the boxed enums with Equals, so the default must be one of
            // eArr's values of the same enum type; otherwise the constructor throws.
            int defIndex = Array.IndexOf(intVals_, aValue);
			if (defIndex >= 0)
			{
				// SItem's setter already sets Value to this entry's Id, so the next line assigns
				// the same value again.
				SItem = Items[defIndex];
                Value = aValue;
            }
			else
				throw new Exception($"ParamC default value not available: {aValue}");

			NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
        }

        public ParamC(ParamC prev)
        {
            // The copy gets its own enum array, while the new Items collection holds the same Item
            // objects as prev.
            intVals_ = new Enum[prev.intVals_.Length];
            Array.Copy(prev.intVals_, intVals_, prev.intVals_.Length);
            Items = new ObservableCollection<Item>(prev.Items);
            // Setting Value selects the matching entry in the new Items; the next line then
            // assigns prev's SItem, which is the same object.
            Value = prev.Value;
            SItem = prev.SItem;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
        }

        /// <summary>
        /// Enum values in the order of Items, so index i here matches Items[i].
        /// </summary>
        private readonly Enum[] intVals_;

        /// <summary>
        /// Backing field of this class's Value; the base int Value is not used by this class.
        /// </summary>
        private Enum value_;

        public new Enum Value    {
            get { return value_; }
            set {
                // A value not in intVals_ is ignored, and Value, SItem and notifications stay as
                // they were.
                int defIndex = Array.IndexOf(intVals_, value);
				if(defIndex >= 0)
				{
					// Raises a change for Value only if it differs, but the selection below is
					// updated and SItem notified in every case, so setting the current value again
					// still raises a change for SItem.
					SetProperty(ref value_, value);
					itemsel_ = Items[defIndex];
					OnPropertyChanged(nameof(SItem));
				}
			}
        }
    }
}
