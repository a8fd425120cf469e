/*
 * Shows modal WPF message boxes with an OK button and an information, error or warning icon.
 */
using System;
using System.Windows;

namespace JalteMex.Utils
{
    public class MsgUtils
    {
        public static void InfoBox(in string msg, in string topic)
        {
            MessageBox.Show(msg, topic, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ErrorBox(in string msg, in string topic)
        {
            MessageBox.Show(msg, topic, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// A public static delegate field rather than a method, so it can be reassigned.
        /// </summary>
        public static Action<string, string> WarnBox = (msg, topic) => MessageBox.Show(msg, topic, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
