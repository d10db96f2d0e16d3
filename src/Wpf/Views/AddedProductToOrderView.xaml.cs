/*
 * WPF user control that lists the view model's coupon details and binds the apply and cancel
 * buttons to its commands. The bindings are built each time the control activates and disposed
 * when it deactivates. ViewModel is stored in a dependency property, so WPF bindings and
 * ReactiveUI read and write one value.
 */
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.App.Wpf.Views
{
    public partial class AddedProductToOrderView : UserControl, IViewFor<AddedProductToOrderViewModel>
    {
        public AddedProductToOrderView()
        {
            InitializeComponent();

            // Pushes every ViewModel change into DataContext, so DataContext-based bindings see
            // the same object ReactiveUI binds against.
            this.WhenActivated(d =>
            {
                this.WhenAnyValue(v => v.ViewModel)
                    .BindTo(this, v => v.DataContext)
                    .DisposeWith(d);

                // One-way only: the view model's CouponDetails feeds the list, and nothing flows
                // back.
                this.OneWayBind(ViewModel, vm => vm.CouponDetails, v => v.Actions.ItemsSource)
                    .DisposeWith(d);

                this.BindCommand(ViewModel, vm => vm.ApplyCommand, v => v.ApplyButton)
                    .DisposeWith(d);

                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.CancelButton)
                    .DisposeWith(d);
            });
        }

        public AddedProductToOrderViewModel ViewModel
        {
            get => (AddedProductToOrderViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The cast throws InvalidCastException if ReactiveUI assigns a view model of another
            // type; null passes through.
            set => ViewModel = (AddedProductToOrderViewModel)value;
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(AddedProductToOrderViewModel), typeof(AddedProductToOrderView));
    }
}
