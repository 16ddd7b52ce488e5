// A stand-in for the native SDK's wrapper, which can't be had here: only the test-mode flag the game reads.
public class InternalSDK
{
	public bool testMode;

	public bool isTestMode()
	{
		return testMode;
	}
}
