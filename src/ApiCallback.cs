/*
 * Declares a callback that takes an identifier, an integer code and an optional Intent, and
 * returns a bool.
 */
using Android.Content;

namespace AppLib
{
    public delegate bool ApiCallback(string identifier, int code, Intent intent = null);
}
