namespace SelvaRen
{
	/// <summary>
	/// The preferences of an initialised <see cref="TrapezePlugin"/>'s viewer, each known by its registry path
	/// under the preferences root, such as <c>CAD\Model\Black Background</c>.
	/// </summary>
	public class TrapezePreferences
	{
		private readonly TrapezePlugin _plugin;

		internal TrapezePreferences(TrapezePlugin plugin)
		{
			_plugin = plugin;
		}

		/// <summary>
		/// Gets a yes/no preference.
		/// </summary>
		/// <exception cref="TrapezeException">Thrown if the preference cannot be read.</exception>
		public bool GetBool(string regPath)
		{
			return _plugin.GetBoolPreference(new TrapezePreference(regPath), 1);
		}

		/// <summary>
		/// Sets a yes/no preference.
		/// </summary>
		/// <exception cref="TrapezeException">Thrown if the preference cannot be set.</exception>
		public void Set(string regPath, bool value)
		{
			_plugin.SetPreference(new TrapezePreference(regPath), new Variant(value), 1);
		}

		/// <summary>
		/// Writes the preferences under the preferences root.
		/// </summary>
		/// <exception cref="TrapezeException">Thrown if the preferences cannot be written.</exception>
		public void Write()
		{
			_plugin.WritePrefs(1);
		}
	}

	/// <summary>
	/// A preference of the viewer, known by its registry path under the preferences root.
	/// </summary>
	internal class TrapezePreference
	{
		internal readonly string regPath;

		internal TrapezePreference(string regPath)
		{
			this.regPath = regPath;
		}

		public override string ToString()
		{
			return regPath;
		}
	}
}
