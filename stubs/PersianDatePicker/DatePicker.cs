// Stand-in for the Persian date picker control: a text box that takes a date of the Persian
// calendar as yyyy/MM/dd and gives it back as text and as a Gregorian date.
using System;
using System.Globalization;
using System.Windows.Forms;

namespace PersianDatePicker
{
    public class DatePicker : UserControl
    {
        private static readonly PersianCalendar Calendar = new PersianCalendar();
        private readonly TextBox textBox = new TextBox { Dock = DockStyle.Fill };

        public DatePicker()
        {
            Controls.Add(textBox);
            Height = textBox.Height;
        }

        /// <summary>The picked date as yyyy/MM/dd in the Persian calendar; "" when none is picked.</summary>
        public PersianDateText PersianDate => new PersianDateText(GeorgianDate);

        public DateTime? GeorgianDate
        {
            get
            {
                var parts = textBox.Text.Trim().Split('/');
                if (parts.Length != 3 || !int.TryParse(parts[0], out int year) || !int.TryParse(parts[1], out int month)
                    || !int.TryParse(parts[2], out int day))
                {
                    return null;
                }
                try
                {
                    return Calendar.ToDateTime(year, month, day, 0, 0, 0, 0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
            set => textBox.Text = new PersianDateText(value).ToString();
        }
    }

    public class PersianDateText
    {
        private readonly DateTime? date;

        public PersianDateText(DateTime? date)
        {
            this.date = date;
        }

        public override string ToString()
        {
            if (date == null)
            {
                return "";
            }
            var calendar = new PersianCalendar();
            var d = date.Value;
            return $"{calendar.GetYear(d):0000}/{calendar.GetMonth(d):00}/{calendar.GetDayOfMonth(d):00}";
        }
    }
}
