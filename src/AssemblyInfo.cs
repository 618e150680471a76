using System;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;


[assembly: SecurityPermission(SecurityAction.RequestMinimum, Execution = true)]

[assembly: AllowPartiallyTrustedCallers]

#region AssemblyInfo

#if DEBUG
   [assembly: AssemblyConfiguration("Debug")]
   [assembly: CLSCompliant(false)]
#else
   [assembly: AssemblyConfiguration("Release")]
   [assembly: CLSCompliant(true)]
#endif
// These attributes can be set by using the Assembly tab under Project Properties.
[assembly: AssemblyDescription("")]
[assembly: NeutralResourcesLanguage("en")]
[assembly: ComVisible(false)]

[assembly: AssemblyProduct("MIVITIX Trapeze")]
[assembly: AssemblyCopyright("Copyright © Example Software Ltd. 2020")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
#endregion
