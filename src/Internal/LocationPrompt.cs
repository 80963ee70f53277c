/*
 * Holds a location prompt, reached through a static Check(Context) entry point, with its state
 * kept in static fields that every caller shares.
 */
using System;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Locations;
using Android.Provider;

namespace AppLib.Internal
{
    class LocationPrompt
    {
		/// <summary>
		/// NoInlining makes the JIT keep each marked method as a separate call.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Check(Context context) { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LocationPrompt() { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static void OnDialogClick(object e, Android.Content.DialogClickEventArgs v) { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static LocationPrompt() { }

		/// <summary>
		/// Static, so it starts false and is shared by every caller.
		/// </summary>
		static bool dialogShown;
		/// <summary>
		/// Static, so it starts null until something assigns it.
		/// </summary>
		static EventHandler<Android.Content.DialogClickEventArgs> dialogClickHandler;

	}
}
