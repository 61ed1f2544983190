/*
 * Declares an empty attribute class with no members or usage restrictions.
 */
using System;

namespace JetBrains.Annotations
{
	internal class UsedImplicitlyAttribute : Attribute 
	{
	}
}
