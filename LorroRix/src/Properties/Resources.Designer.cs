using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace LorroRix.Properties
{
	[CompilerGenerated, DebuggerNonUserCode, GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	internal class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				bool flag = object.ReferenceEquals(LorroRix.Properties.Resources.resourceMan, null);
				if (flag)
				{
					LorroRix.Properties.Resources.resourceMan = new ResourceManager("LorroRix.Properties.Resources", typeof(LorroRix.Properties.Resources).Assembly);
				}
				return LorroRix.Properties.Resources.resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return LorroRix.Properties.Resources.resourceCulture;
			}
			set
			{
				LorroRix.Properties.Resources.resourceCulture = value;
			}
		}
	}
}
