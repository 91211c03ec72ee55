[assembly: System.Reflection.AssemblyVersionAttribute("4.3.1.0")]
[assembly: System.Runtime.InteropServices.ComVisibleAttribute(false)]
