/*
 * The button of the sheet title's colour and close buttons. Its image is what is given to it as
 * Content; otherwise it is a plain Button (Click, Visibility).
 */
using System.Windows.Controls;

namespace Sharp.TouchAndTray.General
{
    public class ImageButton : Button
    {
    }
}
