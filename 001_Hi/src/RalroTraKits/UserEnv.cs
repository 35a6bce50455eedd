/*
 * Holds a user's configuration, the current selection and the lookup of step columns. Columns
 * combine MachiningStep properties marked with PresentAttribute, read by reflection, with extra
 * entries from AdditionalStepPresentAccess. Physics is enabled only when the configuration shows
 * physics options and the physics feature is logged in.
 */
using Hi.Geom;
using Hi.Licenses;
using Hi.MachiningSteps;
using Hi.Mech;
using System.Linq;
using System.Reflection;

namespace Hi.RalroTraKits;
public class UserEnv {
	public UserConfig UserConfig { get => userConfig; set => userConfig = value; }
	UserConfig userConfig = new();

	public bool EnablePhysics => UserConfig.ShowPhysicsOptions && IsPhysicsLicensed;

	public bool IsPhysicsLicensed =>
		 License.IsLoggedIn(AuthFeature.Physics);
	public object SelectedItem {
		get => selectedItem;
		set => selectedItem = value;
	}
	object selectedItem;

	#region Step

	public Dictionary<string, PresentAccess> AdditionalStepPresentAccess { get => additionalStepPresentAccess; set => additionalStepPresentAccess = value; }
	Dictionary<string, PresentAccess> additionalStepPresentAccess = new();
	public Dictionary<string, PresentAccess> StepPresentAccessDictionary {
		get {
			// Rebuilt by reflection on every read, so each access to the key list or the displayed
			// list repeats the property scan.
			var stepPresentAccessDictionary = typeof(MachiningStep).GetProperties()
				.Where(pi => pi.GetCustomAttribute<PresentAttribute>() != null)
				.ToDictionary(
					pi => pi.Name,
					pi => new PresentAccess(pi.GetCustomAttribute<PresentAttribute>(),
					v => pi.GetValue(v)));
			// The Dictionary constructor throws ArgumentException on duplicate keys, so additional
			// keys must differ from the property names.
			return new(AdditionalStepPresentAccess.Concat(stepPresentAccessDictionary));
		}
	}
	public List<string> CandidateStepPresentKeyList => StepPresentAccessDictionary.Keys.ToList();
	public List<KeyValuePair<string, PresentAccess>> DisplayedStepPresentAccessList {
		get {
			var hideKeyAndPosList = UserConfig.DisplayedStepPresentKeyList;
			var ret = new List<KeyValuePair<string, PresentAccess>>(hideKeyAndPosList.Count);
			var dict = StepPresentAccessDictionary;
			// Keys missing from the dictionary are silently dropped, and the result keeps the
			// order of the configured key list.
			foreach (var key in hideKeyAndPosList) {
				if (dict.TryGetValue(key, out var access))
					ret.Add(new(key, access));
			}
			return ret;
		}
	}
	#endregion
}
