/*
 * Calls the static Java method show on the named Android class with the three arguments, then
 * disposes the class handle.
 */
using UnityEngine;

namespace Kakera
{
    internal class PickerAndroid : IPicker
    {
        private readonly static string PickerClass = "com.kakeragames.unimgpicker.Picker";

        public void Show(string title, string outputFileName, int maxSize)
        {
            using (var picker = new AndroidJavaClass(PickerClass)) {
                picker.CallStatic("show", title, outputFileName, maxSize);
            }
        }
    }
}
