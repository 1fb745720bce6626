/*
 * Empty common base type for the HTTP and serial posting states.
 */
namespace nsLanneVel
{
	internal class cPostingStateBase
	{
		public cPostingStateBase()
		{
		}

	}
}
