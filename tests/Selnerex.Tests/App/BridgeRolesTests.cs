/*
 * Pins down the role filter in Bridge. Each DataRow names a web view role, a comma-separated list
 * of commands or events it must accept, and a list it must refuse. Allows decides which commands a
 * page of that role may send. Receives decides which event types reach it. A change to any role's
 * list that touches a listed name shows up here.
 */
using BridgeType = Selnerex.Bridge.Bridge;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class BridgeRolesTests
{
    /// <summary>
    /// The lists are separated by commas with no spaces, because Split(',') keeps spaces and would
    /// then test a name the bridge does not know.
    /// </summary>
    [TestMethod]
    [DataRow("main", "getState,setSettings,historyList,installUpdate,deleteModel,contactSupport,resizeMenu,menuAction,submenu,billingStatus",
        "billingCheckout,deleteAllData,downloadModel,getStats,accountSignIn,windowChromeLayout,submenuHeight,submenuBack")]
    [DataRow("window", "getState,billingCheckout,referralApply,deleteAllData,reportProblem,downloadModel,getStats,accountSignIn,accountDelete,windowChromeLayout,historyClear",
        "resizeMenu,menuAction,submenu,submenuHeight,submenuBack")]
    [DataRow("onboarding", "getState,setSettings,accountSignIn,accountVerify,micTest,keyCapture,finishOnboarding",
        "billingStatus,billingCheckout,accountDelete,deleteAllData,installUpdate,downloadModel,getStats,resizeMenu")]
    [DataRow("plans", "getState,billingStatus,billingCheckout,billingRestore,referralStatus,contactSupport",
        "setSettings,historyList,accountSignIn,deleteAllData,installUpdate,openWindow")]
    [DataRow("submenu", "getState,setSettings,openWindow,submenuHeight,submenuBack",
        "historyList,billingStatus,resizeMenu,menuAction,installUpdate,micTest")]
    public void EachRoleSendsOnlyItsCommands(string role, string allowed, string denied)
    {
        // Each name is checked on its own, so the failure message names the one command that
        // broke.
        foreach (var cmd in allowed.Split(','))
            Assert.IsTrue(BridgeType.Allows(role, cmd), $"{role} may send {cmd}");
        foreach (var cmd in denied.Split(','))
            Assert.IsFalse(BridgeType.Allows(role, cmd), $"{role} may not send {cmd}");
    }

    /// <summary>
    /// "settings" reaches every role, while the submenu events divide: main gets submenuHover and
    /// submenuClosed but not submenuShow or submenuPointer, and the submenu gets the reverse.
    /// </summary>
    [TestMethod]
    [DataRow("main", "settings,historyAdded,submenuHover,submenuClosed,updateReady,modelProgress", "account,windowChrome,submenuShow,submenuPointer")]
    [DataRow("window", "settings,account,windowChrome,updateReady,historyAdded", "submenuHover,submenuClosed,submenuShow")]
    [DataRow("onboarding", "settings,account,tryDictation,micLevel,holdKey", "updateReady,windowChrome,submenuHover")]
    [DataRow("plans", "settings", "account,updateReady,historyAdded,modelProgress,submenuShow")]
    [DataRow("submenu", "submenuShow,settings,microphones,submenuPointer", "historyAdded,account,updateReady,submenuHover")]
    public void EachRoleReceivesOnlyItsEvents(string role, string received, string dropped)
    {
        foreach (var type in received.Split(','))
            Assert.IsTrue(BridgeType.Receives(role, type), $"{role} receives {type}");
        foreach (var type in dropped.Split(','))
            Assert.IsFalse(BridgeType.Receives(role, type), $"{role} drops {type}");
    }
}
