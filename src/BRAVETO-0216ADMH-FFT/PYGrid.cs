/*
 * Defines an attached Command property that makes a Grid run an ICommand whenever its size
 * changes. Setting the property to an ICommand on a Grid subscribes a static SizeChanged handler,
 * and other objects are ignored. The handler reads the command again on each resize, checks
 * CanExecute(null) and passes the SizeChangedEventArgs as the command parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace LORSANIX
{
    /** ////////////////////////////////////////////////////////////////////////
      * @class    PYGrid
      * PYGrid
      *////////////////////////////////////////////////////////////////////////
    public class PYGrid
    {
        /** ////////////////////////////////////////////////////////////////////
          * Command
          * カスタムプロパティ {Command} を定義する
          *////////////////////////////////////////////////////////////////////
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(PYGrid),
            new UIPropertyMetadata(null, CommandPropertyChanged));

        public static ICommand GetCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(CommandProperty);
        }
        public static void SetCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(CommandProperty, value);
        }

        private static void CommandPropertyChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            Grid grid = depObj as Grid;
            if (grid == null) return;

            // The handler is added each time an ICommand is assigned, and setting the property to
            // null adds nothing.
            if (e.NewValue is ICommand) grid.SizeChanged += new SizeChangedEventHandler(SizeChanged);
        }

        private static void SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Uses e.Source to find the Grid, so a resize event whose source is not a Grid does
            // nothing.
            Grid grid = e.Source as Grid;
            if (grid == null) return;

            ICommand command = GetCommand(grid);
            if (command != null && command.CanExecute(null)) command.Execute(e);
        }
    }
}
