using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks;

/// <summary>
/// Test hooks registered through TestBridge.  Hook names carry the WelbeTec. prefix.
/// </summary>
static internal partial class ModTestHooks
{
  //  Moves the local player into the test arena; see KydlCore.Common.TestArena.
  [TestHook ("WelbeTec.arena")]
  static string Arena ()
  {
    return TestArena.MovePlayer ();
  }

  //  Runs the mod's own in-game self-tests (InGameTests) remotely; see KydlCore.Common.TestLabSupport.RunInGameTests.
  [TestHook ("WelbeTec.selftest")]
  static string SelfTest ()
  {
    return TestLabSupport.RunInGameTests (typeof (InGameTests), true);
  }
}
