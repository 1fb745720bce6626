/*
 * Holds two arbitrary objects and a number; unlike the other posting states it does not derive
 * from cPostingStateBase.
 */
namespace nsLanneVel
{
    sealed internal class cTestPostingState
    {
        internal cTestPostingState (object o1, object o2, int number)
        {
            mObject1 = o1;
            mObject2 = o2;
            mNumber = number;
        }

        internal object mObject1;
        internal object mObject2;
        internal int mNumber;
    }
}
