using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
[Collection("PlayerHost")]
public class ZzTmpI76Debug
{
	private readonly ITestOutputHelper o;
	public ZzTmpI76Debug(ITestOutputHelper p) { o = p; }
	[Fact]
	public void Trace()
	{
		foreach (string n in new[] { "MessagePostedByAScreenReachesTheNextScreen", "PickerListsTheInstallsAndRemembersTheOneChosen", "DialogButtonResultReachesItsCallback", "QuitEndsTheProgram" })
		{ var s = new ShellTests(); typeof(ShellTests).GetMethod(n).Invoke(s, null); s.Dispose(); }
		var t = new I76WorldTests();
		var m = typeof(I76WorldTests).GetMethod("Play", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		try { m.Invoke(t, new object[] { new Vector3(100, 0, 100), Vector3.zero, 90f, null }); } catch (Exception e) { o.WriteLine("EXC " + e.InnerException?.Message); }
		o.WriteLine("active " + SceneManager.GetActiveScene().name + " quitting " + PlayerHost.IsQuitting);
		foreach (var go in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)) if (go.parent == null) o.WriteLine("root " + go.name);
	}
}
