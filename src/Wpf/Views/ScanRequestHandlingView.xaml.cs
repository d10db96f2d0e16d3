/*
 * WPF user control offering scan and cancel buttons, bound to the view model's ScanCheckInCommand
 * and CancelCommand. Both bindings are created each time the control activates and released
 * together through the activation's disposable.
 */
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.App.Wpf.Views
{
    public partial class ScanRequestHandlingView : UserControl, IViewFor<ScanRequestHandlingViewModel>
    {
        public ScanRequestHandlingView()
        {
            InitializeComponent();

            this.WhenActivated(disp =>
            {
                // The button's enabled state follows the command's CanExecute, so the scan button
                // is disabled while the command cannot run.
                this.BindCommand(this.ViewModel, x => x.ScanCheckInCommand, x => x.ScanButton)
                    .DisposeWith(disp);

                this.BindCommand(this.ViewModel, x => x.CancelCommand, x => x.CancelButton)
                    .DisposeWith(disp);
            });
        }

        /// <summary>
        /// Backed by ViewModelProperty, so setting it from code or from a WPF binding changes the
        /// same stored value.
        /// </summary>
        public ScanRequestHandlingViewModel ViewModel
        {
            get { return (ScanRequestHandlingViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ScanRequestHandlingViewModel)value;
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel",
            typeof(ScanRequestHandlingViewModel),
            typeof(ScanRequestHandlingView)
        );
    }
}
