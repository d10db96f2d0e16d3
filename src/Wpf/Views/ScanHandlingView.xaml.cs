/*
 * WPF user control that binds its close button to the view model's CloseCommand. The binding is
 * created on activation and disposed when the control deactivates, and the view model lives in a
 * dependency property.
 */
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.App.Wpf.Views
{
    public partial class ScanHandlingView : UserControl, IViewFor<ScanHandlingViewModel>
    {
        public ScanHandlingView()
        {
            InitializeComponent();

            this.WhenActivated(disp =>
            {
                // This is the view's only binding. Unlike the coupon and configuration views, it
                // does not copy ViewModel into DataContext.
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton)
                    .DisposeWith(disp);
            });
        }

        public ScanHandlingViewModel ViewModel
        {
            get { return (ScanHandlingViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel { 
            get => ViewModel; 
            // The cast throws InvalidCastException for a view model of another type.
            set => ViewModel = (ScanHandlingViewModel)value;
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel",
            typeof(ScanHandlingViewModel),
            typeof(ScanHandlingView)
        );
    }
}
