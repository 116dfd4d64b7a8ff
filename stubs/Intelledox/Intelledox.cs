// Stand-in for the Intelledox Infiniti host API that loads this connector. It holds only the
// members the connector calls, in the namespaces it names, and does the host's part in memory:
// it keeps the action types, connector settings and per business unit setting values that are
// registered with it, and the messages an action adds. It has no licensing of its own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.UI.WebControls;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Intelledox.Action
{
	public abstract class ActionProvider
	{
		// What the action providers registered, by action type id.
		public static readonly Dictionary<Guid, ActionType> ActionTypes = new Dictionary<Guid, ActionType>();

		protected void RegisterActionType(Guid actionTypeId, string name, bool isSystem, string licenseModuleKey)
		{
			ActionTypes[actionTypeId] = new ActionType { Id = actionTypeId, Name = name, LicenseModuleKey = licenseModuleKey };
		}

		protected void RegisterActionAttribute(Guid actionTypeId, Guid attributeId, string name, int maxValues, bool required)
		{
			ActionTypes[actionTypeId].Attributes.Add(new ActionAttribute { Id = attributeId, Name = name, Required = required });
		}

		protected void RegisterActionOutput(Guid actionTypeId, Guid outputId, string name)
		{
			ActionTypes[actionTypeId].Outputs.Add(new ActionOutput { ID = outputId, Name = name });
		}

		public abstract WebControl CustomUI(ActionProperties properties);
		public abstract ActionResult Run(ActionProperties properties);
		public abstract bool SupportsUI();
		public abstract bool SupportsRun();
		public abstract Guid ActionTypeID();
	}

	public class ActionType
	{
		public Guid Id;
		public string Name;
		public string LicenseModuleKey;
		public List<ActionAttribute> Attributes = new List<ActionAttribute>();
		public List<ActionOutput> Outputs = new List<ActionOutput>();
	}

	public class ActionAttribute
	{
		public Guid Id;
		public string Name;
		public bool Required;
	}

	public class ActionProperties
	{
		public List<RoutingOption> ActionInputs = new List<RoutingOption>();
		public Guid BusinessUnitGuid;
		public WizardSession Wizard = new WizardSession();
		// Title and text of each message, for the host to show.
		public List<KeyValuePair<string, string>> Messages = new List<KeyValuePair<string, string>>();

		public void AddMessage(string message, string title)
		{
			Messages.Add(new KeyValuePair<string, string>(title, message));
		}
	}

	public class ActionResult
	{
		public ActionResultType Result;
		public List<ActionOutput> Outputs = new List<ActionOutput>();
	}

	public class ActionOutput
	{
		public Guid ID { get; set; }
		public string Name { get; set; }
		public object Value { get; set; }
	}
}

namespace Intelledox.QAWizard
{
	public class WizardSession
	{
		public Guid ProjectLog = Guid.NewGuid();
	}
}

namespace Intelledox.QAWizard.Design
{
	public enum ActionResultType
	{
		Success,
		ErrorStopRules
	}
}

namespace Intelledox.Model
{
	public class RoutingOption
	{
		public Guid ElementTypeId { get; set; }
		public string OutputValue { get; set; }
	}

	public class ConnectorSettingsType
	{
		public Guid Id;
		public string Name;
		public string LicenseModuleKey;
	}

	public class ConnectorSettingsElementType
	{
		public Guid Id;
		public Guid SettingsTypeId;
		public string Name;
		public bool Encrypted;
		public int SortOrder;
		public string DefaultValue;
		public string ElementValue;
	}

	public class ConnectorSettingsElementTypeCollection : KeyedCollection<Guid, ConnectorSettingsElementType>
	{
		protected override Guid GetKeyForItem(ConnectorSettingsElementType item)
		{
			return item.Id;
		}
	}
}

namespace Intelledox.Controller
{
	public static class ConnectorSettingsTypeController
	{
		// What the connectors registered, by settings type id.
		public static readonly Dictionary<Guid, ConnectorSettingsType> ConnectorSettingsTypes = new Dictionary<Guid, ConnectorSettingsType>();

		public static void RegisterConnectorSettingsType(Guid settingsTypeId, string name, string licenseModuleKey)
		{
			ConnectorSettingsTypes[settingsTypeId] = new ConnectorSettingsType { Id = settingsTypeId, Name = name, LicenseModuleKey = licenseModuleKey };
		}
	}

	public static class ConnectorSettingsElementTypeController
	{
		private static readonly Dictionary<Guid, ConnectorSettingsElementType> _elementTypes = new Dictionary<Guid, ConnectorSettingsElementType>();
		// Values set in Manage, by business unit and element type.
		private static readonly Dictionary<Tuple<Guid, Guid>, string> _values = new Dictionary<Tuple<Guid, Guid>, string>();

		public static void RegisterConnectorSettingsElementType(Guid elementTypeId, Guid settingsTypeId, string name, bool encrypted, int sortOrder, string defaultValue)
		{
			_elementTypes[elementTypeId] = new ConnectorSettingsElementType { Id = elementTypeId, SettingsTypeId = settingsTypeId, Name = name, Encrypted = encrypted, SortOrder = sortOrder, DefaultValue = defaultValue };
		}

		// What an administrator does on the Manage screen.
		public static void SetElementValue(Guid businessUnitGuid, Guid elementTypeId, string value)
		{
			_values[Tuple.Create(businessUnitGuid, elementTypeId)] = value;
		}

		public static ConnectorSettingsElementTypeCollection GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid settingsTypeId)
		{
			var collection = new ConnectorSettingsElementTypeCollection();
			foreach (var registered in _elementTypes.Values.Where(e => e.SettingsTypeId == settingsTypeId).OrderBy(e => e.SortOrder))
			{
				string value;
				if (!_values.TryGetValue(Tuple.Create(businessUnitGuid, registered.Id), out value)) value = registered.DefaultValue;
				collection.Add(new ConnectorSettingsElementType { Id = registered.Id, SettingsTypeId = settingsTypeId, Name = registered.Name, Encrypted = registered.Encrypted, SortOrder = registered.SortOrder, DefaultValue = registered.DefaultValue, ElementValue = value });
			}
			return collection;
		}
	}
}
