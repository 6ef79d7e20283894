// Stand-in for the host program's API (the timeline wizard, WPF): the members the plug-ins' wizards
// call, with no behaviour beyond compiling; WPF does not run on these machines.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl { }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand
    {
        public DelegateCommand(Action execute) { }

        public bool CanExecute { get; set; } = true;
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons { Ok, Cancel }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public Action<Timeline> AddTimeline { get; set; } = _ => { };
        public Action<Timeline> UpdateTimeline { get; set; } = _ => { };
    }

    public static class ViewHelper
    {
        public static void ShowError(object windowHost, Exception exception) { }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TState State { get; set; }
        public object WindowHost { get; set; }
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded) { }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected abstract void OnCancel();

        protected void OnCloseRequested(MessageButtons buttons) { }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
