/*
 * A touch gesture detector contract: callers feed it MotionEvents, query whether scaling is
 * underway, and attach a listener.
 */
using Android.Views;

namespace AppLib
{
    public interface IGestureDetector
    {
        bool OnTouchEvent(MotionEvent ev);
        bool IsScaling();
        void SetOnGestureListener(IOnGestureListener listener);
    }
}
