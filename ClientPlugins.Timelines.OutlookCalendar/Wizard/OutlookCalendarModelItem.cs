/*
 * Bindable wrapper for one calendar folder in the wizard's list, with a flag for whether it is
 * checked. Both setters ignore unchanged values and raise PropertyChanged only on a real change.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	private bool isChecked;

	private OutlookCalendarFolder outlookCalendarFolder;

	/// <summary>
	/// Starts with an empty handler so OnPropertyChanged can invoke it without a null check.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = delegate { };

	public bool IsChecked
	{
		get
		{
			return this.isChecked;
		}
		set
		{
			if (this.isChecked == value)
			{
				return;
			}
			this.isChecked = value;
			this.OnPropertyChanged("IsChecked");
		}
	}

	public OutlookCalendarFolder OutlookCalendarFolder
	{
		get
		{
			return this.outlookCalendarFolder;
		}
		set
		{
			if (this.outlookCalendarFolder == value)
			{
				return;
			}
			this.outlookCalendarFolder = value;
			this.OnPropertyChanged("OutlookCalendarFolder");
		}
	}

	protected void OnPropertyChanged(string propertyName)
	{
		this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}
}
