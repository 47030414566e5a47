/*
 * Declares a part module that adds no fields or behaviour.
 */
using UnityEngine;

namespace RPAxe
{
	public class ModuleAxeMarker : PartModule
	{
	}
}
