/*
 * Base of the achievement requirements: each keeps the achievements that depend on it, and Check
 * tells each of those still locked that the requirement now holds, passing on how the unlock is
 * shown. CreateVariableRequirement turns a parsed type name into a VariableRequirement of the
 * matching value type.
 */
using System;
using System.Collections.Generic;

namespace Achievements {
	public abstract class Requirement {
		// The achievements that have this requirement.
		public List<Achievement> requiresThis = new List<Achievement>();

		public string type { get; private set; }

		public abstract bool isFulfilled { get; }

		protected Requirement(string type) {
			this.type = type;
		}

		public void Check(DisplayMode displayMode) {
			if (!isFulfilled) {
				return;
			}
			for (int i = 0; i < requiresThis.Count; ++i) {
				if (!requiresThis[i].unlocked) {
					requiresThis[i].RequirementFulfilled(this, displayMode);
				}
			}
		}

		/// <summary>
		/// Only int, float, bool and string are accepted and value is cast to that type; any other
		/// name throws.
		/// </summary>
		public static Requirement CreateVariableRequirement(string variable, MutableDictionary.Wrapper_DoNotUseDirectly value, bool persistent, Operator op, string type) {
			switch (type) {
			case "int":
				return new VariableRequirement<int>(variable, (int)value, persistent, op, type);
			case "float":
				return new VariableRequirement<float>(variable, (float)value, persistent, op, type);
			case "bool":
				return new VariableRequirement<bool>(variable, (bool)value, persistent, op, type);
			case "string":
				return new VariableRequirement<string>(variable, (string)value, persistent, op, type);
			default:
				throw new Exception("Invalid requirement type: " + type);
			}
		}
	}
}
