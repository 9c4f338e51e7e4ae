/*
 * Adds a numeric Index to radio buttons so a group box can read or set its checked choice as a
 * number instead of a control.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SudarHost
{
	public class BetterRadioButton : RadioButton
	{
		uint index;

		public uint Index
		{
			get {return index;}
			set {index = value;}
		}
    }

	public class BetterGroupBox : GroupBox
	{
		public RadioButton SelectedRadioButton
		{
			get
			{
				// Only direct children of the group are searched, so a radio button inside a
				// nested panel is not found.
				foreach (Control c in this.Controls)
				{
					if (c is RadioButton)
					{
						if ((c as RadioButton).Checked)
							return c as RadioButton;
					}
				}
				return null;
			}
		}

		public uint SelectedRadioButtonIndex
		{
			get
			{
				foreach (Control c in this.Controls)
				{
					if (c is BetterRadioButton)
						if ((c as BetterRadioButton).Checked)
							return (c as BetterRadioButton).Index;
				}
				// A result of 0 can mean either that nothing is checked or that the checked button
				// has index 0.
				return 0;
			}

			set
			{
				// A value that matches no Index changes nothing; with the default AutoCheck,
				// checking one button unchecks its siblings.
				foreach (Control c in this.Controls)
				{
					if (c is BetterRadioButton)
						if ((c as BetterRadioButton).Index == value)
							(c as BetterRadioButton).Checked = true;
				}
			}
		}
	}
}
