// Stand-in for the prompt framework (namespaces com.garretra.prompts, .definitions, .groups). Not that
// product: a prompt group of text and double definitions, their values, and the checks PromptUtil makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using com.garretra.prompts.definitions;
using com.garretra.prompts.groups;

namespace com.garretra.prompts.definitions
{
	public interface PromptDefinitionInterface
	{
		string getName();
		bool isRequired();
		void setRequired(bool required);
		object convertValue(object value, CultureInfo culture);
		void validateValue(object value, CultureInfo culture);
		string formatValue(object value, CultureInfo culture);
	}

	public abstract class PromptDefinition : PromptDefinitionInterface
	{
		private readonly string _name;
		private bool _required;

		protected PromptDefinition(string name)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			_name = name;
		}

		public string getName()
		{
			return _name;
		}

		public bool isRequired()
		{
			return _required;
		}

		public void setRequired(bool required)
		{
			_required = required;
		}

		public virtual object convertValue(object value, CultureInfo culture)
		{
			return value;
		}

		public virtual void validateValue(object value, CultureInfo culture)
		{
		}

		public virtual string formatValue(object value, CultureInfo culture)
		{
			return Convert.ToString(value, culture);
		}

		public override string ToString()
		{
			return _name;
		}
	}

	public class TextDefinition : PromptDefinition
	{
		public TextDefinition(string name)
			: base(name)
		{
		}

		public override object convertValue(object value, CultureInfo culture)
		{
			return value == null ? null : Convert.ToString(value, culture);
		}
	}

	public class DoubleDefinition : PromptDefinition
	{
		public DoubleDefinition(string name)
			: base(name)
		{
		}

		public override object convertValue(object value, CultureInfo culture)
		{
			string text = value as string;
			double d;
			if (text != null && double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out d))
				return d;
			return value;
		}

		public override void validateValue(object value, CultureInfo culture)
		{
			if (value is double || convertValue(Convert.ToString(value, culture), culture) is double)
				return;
			throw new ApplicationException("The value '" + value + "' of prompt '" + getName() + "' is not a number.");
		}

		public override string formatValue(object value, CultureInfo culture)
		{
			return value is double ? ((double)value).ToString(culture) : base.formatValue(value, culture);
		}
	}
}

namespace com.garretra.prompts.groups
{
	public interface PromptGroupInterface
	{
		void addPromptDefinition(PromptDefinitionInterface definition);
		IList<PromptDefinitionInterface> getPromptDefinitions();
	}

	public class BasicPromptGroup : PromptGroupInterface
	{
		private readonly List<PromptDefinitionInterface> _definitions = new List<PromptDefinitionInterface>();

		public void addPromptDefinition(PromptDefinitionInterface definition)
		{
			_definitions.Add(definition);
		}

		public IList<PromptDefinitionInterface> getPromptDefinitions()
		{
			return _definitions.AsReadOnly();
		}
	}
}

namespace com.garretra.prompts
{
	public interface PromptValuesInterface
	{
		PromptGroupInterface getPromptGroup();
		object getPromptValue(PromptDefinitionInterface definition);
		void setPromptValue(PromptDefinitionInterface definition, object value);
		void setPromptValue(PromptDefinitionInterface definition, object value, CultureInfo culture);
	}

	public class BasicPromptValues : PromptValuesInterface
	{
		private readonly PromptGroupInterface _group;
		private readonly Dictionary<PromptDefinitionInterface, object> _values = new Dictionary<PromptDefinitionInterface, object>();

		public BasicPromptValues(PromptGroupInterface group)
		{
			_group = group;
		}

		public PromptGroupInterface getPromptGroup()
		{
			return _group;
		}

		public object getPromptValue(PromptDefinitionInterface definition)
		{
			object value;
			return _values.TryGetValue(definition, out value) ? value : null;
		}

		public void setPromptValue(PromptDefinitionInterface definition, object value)
		{
			_values[definition] = value;
		}

		public void setPromptValue(PromptDefinitionInterface definition, object value, CultureInfo culture)
		{
			_values[definition] = definition.convertValue(value, culture);
		}
	}

	public interface DataProviderInterface
	{
	}

	public class DynamicPromptValueContext
	{
		private readonly PromptValuesInterface _values;
		private readonly PromptGroupInterface _group;
		private readonly object _state;
		private readonly DataProviderInterface _dataProvider;

		public DynamicPromptValueContext(PromptValuesInterface values, PromptGroupInterface group, object state, DataProviderInterface dataProvider)
		{
			_values = values;
			_group = group;
			_state = state;
			_dataProvider = dataProvider;
		}

		public PromptValuesInterface Values
		{
			get { return _values; }
		}

		public PromptGroupInterface Group
		{
			get { return _group; }
		}

		public object State
		{
			get { return _state; }
		}

		public DataProviderInterface DataProvider
		{
			get { return _dataProvider; }
		}
	}

	public class DynamicPromptValueValidator
	{
		private readonly DynamicPromptValueContext _context;
		private readonly CultureInfo _culture;

		public DynamicPromptValueValidator(DynamicPromptValueContext context, CultureInfo culture)
		{
			_context = context;
			_culture = culture;
		}

		public void validate(PromptValuesInterface values)
		{
			foreach (PromptDefinitionInterface d in _context.Group.getPromptDefinitions())
			{
				object value = values.getPromptValue(d);
				if (value != null)
					d.validateValue(value, _culture);
			}
		}
	}

	public static class PromptUtil
	{
		public static PromptDefinitionInterface findPromptDefinitionByName(PromptValuesInterface values, string name, bool ignoreCase, bool trimName, bool firstMatch)
		{
			if (name == null)
				return null;
			if (trimName)
				name = name.Trim();
			PromptDefinitionInterface found = null;
			foreach (PromptDefinitionInterface d in values.getPromptGroup().getPromptDefinitions())
			{
				if (string.Equals(d.getName(), name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
				{
					found = d;
					if (firstMatch)
						break;
				}
			}
			return found;
		}

		public static void validatePromptValues(PromptValuesInterface values, DynamicPromptValueValidator validator)
		{
			validator.validate(values);
		}

		public static IDictionary getDuplicateDefintionsByName(PromptGroupInterface group)
		{
			List<string> names = new List<string>();
			foreach (PromptDefinitionInterface d in group.getPromptDefinitions())
				names.Add(d.getName());
			return Duplicates(names);
		}

		public static IList getRequiredPromptsWithoutValues(PromptValuesInterface values)
		{
			ArrayList missing = new ArrayList();
			foreach (PromptDefinitionInterface d in values.getPromptGroup().getPromptDefinitions())
			{
				object value = values.getPromptValue(d);
				if (d.isRequired() && (value == null || (value is string && ((string)value).Length == 0)))
					missing.Add(d.getName());
			}
			return missing;
		}

		public static IDictionary getDuplicateMacrosByName(PromptValuesInterface values, CultureInfo culture)
		{
			List<string> names = new List<string>();
			foreach (PromptDefinitionInterface d in values.getPromptGroup().getPromptDefinitions())
			{
				if (values.getPromptValue(d) != null)
					names.Add(culture.TextInfo.ToUpper(d.getName()));
			}
			return Duplicates(names);
		}

		public static IDictionary getMacroVariableValues(PromptValuesInterface values, IDictionary macros, CultureInfo culture)
		{
			if (macros == null)
				macros = new Hashtable();
			foreach (PromptDefinitionInterface d in values.getPromptGroup().getPromptDefinitions())
			{
				object value = values.getPromptValue(d);
				if (value != null)
					macros[d.getName()] = d.formatValue(value, culture);
			}
			return macros;
		}

		private static IDictionary Duplicates(List<string> names)
		{
			Hashtable counts = new Hashtable();
			foreach (string n in names)
				counts[n] = counts.ContainsKey(n) ? (int)counts[n] + 1 : 1;
			Hashtable duplicates = new Hashtable();
			foreach (DictionaryEntry e in counts)
			{
				if ((int)e.Value > 1)
					duplicates.Add(e.Key, e.Value);
			}
			return duplicates;
		}
	}
}
