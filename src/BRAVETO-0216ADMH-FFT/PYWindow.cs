/*
 * Defines an attached Closing property that routes a Window's Closing event to an ICommand.
 * Assigning an ICommand to a Window subscribes a static handler, and other objects are ignored. On
 * closing, the handler reads the current command, checks CanExecute(null) and executes it with the
 * CancelEventArgs as its parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;


namespace LORSANIX
{
    /** ////////////////////////////////////////////////////////////////////////
      * @class    PYWindow
      * PYWindow
      *////////////////////////////////////////////////////////////////////////
      public class PYWindow
      {
        /** ////////////////////////////////////////////////////////////////////
          * Closing
          * カスタムプロパティ {Closing} を定義する
          *////////////////////////////////////////////////////////////////////
          public static readonly DependencyProperty ClosingProperty =
              DependencyProperty.RegisterAttached("Closing", typeof(ICommand), typeof(PYWindow),
              new UIPropertyMetadata(null, CommandPropertyChanged));

        public static ICommand GetClosing(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(ClosingProperty);
        }
        public static void SetClosing(DependencyObject obj, ICommand value)
        {
            obj.SetValue(ClosingProperty, value);
        }

        private static void CommandPropertyChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            Window window = depObj as Window;
            if (window == null) return;

            // A subscription is added on every assignment of an ICommand, and clearing the
            // property adds none.
            if (e.NewValue is ICommand) window.Closing += new CancelEventHandler(OnClosing);
        }

        private static void OnClosing(object sender, CancelEventArgs e)
        {
            Window window = sender as Window;
            if (window == null) return;

            ICommand command = GetClosing(window);
            // Passing the CancelEventArgs lets the command set Cancel to true, which keeps the
            // window open.
            if (command != null && command.CanExecute(null)) command.Execute(e);
        }
    }
}
