/*
 * Keeps named server presets as "server" elements under the store's "Servers" root element, each
 * identified by an XML-encoded "name" attribute, along with one "defaultServer" element whose
 * "value" attribute holds the default. Every operation opens the preferences store, finds the root
 * through OpenServerListNode and looks up presets with WalkServerNode, which compares decoded
 * names. Most readers and editors swallow exceptions and return an empty list, false or the stub
 * instead. Editors change the shared XmlDocument in place and call store.Save only when something
 * changed. Listeners subscribe to the static Notify event, and AutoCompleteSource forwards
 * completion queries to a connection it holds weakly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Markup;
using System.Xml;

namespace monochrome
{
	internal class ServerConfigManager
	{
		/// <summary>
		/// changeOrigin is passed through SendNotify unchanged, so a listener can recognise a
		/// change it made itself.
		/// </summary>
		public delegate void NotifyFunc( string [] serverList, Object changeOrigin );

		public static event NotifyFunc Notify;

		static readonly string rootElemServers = "Servers";

		/// <summary>
		/// Private, so code outside this class can only catch it as a general Exception.
		/// </summary>
		private class ConfigNotFound : System.Exception
		{
			public ConfigNotFound() : base( "Configuration Entry Not Found" )
			{
			}

			public ConfigNotFound( string msg ) : base( msg )
			{
			}
		}

		/// <summary>
		/// Names are decoded and kept in document order, and server nodes without a name attribute
		/// are skipped. A failure part way returns the names gathered so far, which may be none.
		/// </summary>
		public static LinkedList<string> ServerNames()
		{
			LinkedList<string> result = new LinkedList<string>();

			try
			{
				PreferencesStore store = PreferencesManager.OpenStore();

				XmlNode serverList = OpenServerListNode( store );

				foreach( XmlNode server in serverList.SelectNodes( "server" )! )
				{
					string? serverName = nameOf( server );

					if( serverName != null )
					{
						result.AddLast( serverName );
					}
				}
			}
			catch( Exception )
			{
			}

			return result;
		}

		public static string DefaultServerStub()
		{
			return( "[default]" );
		}

		/// <summary>
		/// Returns the stub whenever the element or attribute is missing, its value is empty, or
		/// reading fails.
		/// </summary>
		public static string DefaultServer()
		{
			string result = "";

			try
			{
				PreferencesStore store = PreferencesManager.OpenStore();

				XmlNode serverList = OpenServerListNode( store );

				XmlNode? defaultServerNode = serverList.SelectSingleNode( "defaultServer" );

				if( defaultServerNode != null )
				{
					if( defaultServerNode.Attributes?.GetNamedItem( "value" ) is XmlAttribute valueAttr )
					{
						result = valueAttr.Value;
					}
				}
			}
			catch
			{
			}

			if( result == "" )
			{
				result = DefaultServerStub();
			}

			return( result );
		}

		/// <summary>
		/// Returns false when the source preset is missing or has no name attribute. A successful
		/// clone is appended after all existing children.
		/// </summary>
		public static bool ClonePreset( string preset, string newPreset )
		{
			try
			{
				PreferencesStore store = PreferencesManager.OpenStore();

				XmlNode serverList = OpenServerListNode( store );

				XmlNode? presetNode = WalkServerNode( serverList, preset );

				if( presetNode == null )
				{
					return( false );
				}

				// A deep clone also copies the child nodes that hold the preset's parameters.
				presetNode = presetNode.CloneNode( true );


				XmlAttribute? nameAttr = presetNode.Attributes?["name"];
				
				if( nameAttr == null )
				{
					return( false );
				}

				// Names are stored encoded and nameOf decodes them, so callers always deal in
				// plain names.
				nameAttr.Value = XmlConvert.EncodeName( newPreset );

				serverList.AppendChild( presetNode );

				store.Save();

				return( true );
			}
			catch( Exception )
			{
			}

			return( false );
		}

		/// <summary>
		/// Saves only after the name attribute has actually been rewritten, so a missing preset
		/// leaves the file alone.
		/// </summary>
		public static bool RenamePreset( string preset, string newPreset )
		{
			bool result = false;

			try
			{
				PreferencesStore store = PreferencesManager.OpenStore();

				XmlNode serverList = OpenServerListNode( store );

				XmlNode? presetNode = WalkServerNode( serverList, preset );

				if( presetNode != null )
				{
					XmlAttribute? nameAttr = presetNode.Attributes?["name"];

					if( nameAttr != null )
					{
						nameAttr.Value = XmlConvert.EncodeName( newPreset );

						result = true;
					}
				}

				if( result )
				{
					store.Save();
				}
			}
			catch( Exception )
			{
			}

			return( result );
		}

		/// <summary>
		/// Names with no matching node are ignored. The store is saved once, after all removals,
		/// and an exception skips the save entirely.
		/// </summary>
		public static void RemovePresets( LinkedList<string> removedPresets )
		{
			if( removedPresets.Count > 0 )
			{
				try
				{
					PreferencesStore store = PreferencesManager.OpenStore();

					XmlNode serverList = OpenServerListNode( store );

					bool anyRemoved = false;

					foreach( string preset in removedPresets )
					{
						XmlNode? presetNode = WalkServerNode( serverList, preset );

						if( presetNode != null )
						{
							serverList.RemoveChild( presetNode );

							anyRemoved = true;
						}
					}

					if( anyRemoved )
					{
						store.Save();
					}
				}
				catch( Exception )
				{
				}
			}
		}

		/// <summary>
		/// Example: presets A, B, C with order ["C", "X", "A"] become C, A, B, because unknown X is
		/// skipped and unlisted B goes last. A second node with a duplicate name makes Add throw.
		/// That node is never detached, so it stays ahead of all the reordered ones.
		/// </summary>
		public static void SetPresetOrder( string [] order )
		{
			PreferencesStore store = PreferencesManager.OpenStore();

			Dictionary<string,XmlNode> reorderNodes = new Dictionary<string,XmlNode>();

			XmlNode serverList = OpenServerListNode( store );

			XmlNodeList servers = serverList.SelectNodes( "server" )!;

			if( servers != null )
			{
				foreach( XmlNode server in servers )
				{
					try
					{
						string? name = nameOf( server );

						if( name != null )
						{
							reorderNodes.Add( name, server );
						}
					}
					catch
					{
					}
				}
			}

			// Detaching every named node first makes each later AppendChild place it at the end,
			// behind non-server children such as defaultServer.
			foreach( XmlNode server in reorderNodes.Values )
			{
				serverList.RemoveChild( server );
			}

			foreach( string serverName in order )
			{
				XmlNode? server = Getters.Get( reorderNodes, serverName );

				if( server != null )
				{
					serverList.AppendChild( server );

					reorderNodes.Remove( serverName );
				}
			}

			foreach( XmlNode server in reorderNodes.Values )
			{
				serverList.AppendChild( server );
			}

			store.Save();
		}

		/// <summary>
		/// Creates the element and attribute on first use. Unlike preset names, the value is stored
		/// without encoding.
		/// </summary>
		public static void SetDefaultServer( string defaultServer )
		{
			PreferencesStore store = PreferencesManager.OpenStore();

			XmlNode serverList = OpenServerListNode( store );

			XmlNode? defaultServerNode = serverList.SelectSingleNode( "defaultServer" );

			if( defaultServerNode == null )
			{
				defaultServerNode = store.Document.CreateElement( "defaultServer" );

				serverList.AppendChild( defaultServerNode );
			}

			if( defaultServerNode.Attributes?.GetNamedItem( "value" ) is not XmlAttribute valueAttr )
			{
				valueAttr = store.Document.CreateAttribute( "value" );

				defaultServerNode.Attributes?.Append( valueAttr );
			}

			// Skipping the save when nothing changed avoids rewriting the file. Passing "" for a
			// newly created attribute therefore saves nothing.
			if( valueAttr.Value != defaultServer )
			{
				valueAttr.Value = defaultServer;

				store.Save();
			}
		}

		/// <summary>
		/// Throws ArgumentException for parameters that fail isValid. The looping callers catch
		/// this to skip that preset.
		/// </summary>
		static ServerParams GrabServerParams( IPreferencesIO io )
		{
			ServerParams result = new();

			result.Process( io );

			if( !result.isValid() )
			{
				throw new ArgumentException();
			}

			return( result );
		}

		public static XmlNode OpenServerListNode( PreferencesStore store )
		{
			return( store.GetRootElem( rootElemServers ) );
		}

		static string? nameOf( XmlNode n )
		{
			if( n.Attributes?.GetNamedItem( "name" ) is XmlAttribute nameAttr )
			{
				return XmlConvert.DecodeName( nameAttr.Value );
			}

			return null;
		}

		/// <summary>
		/// Linear scan that returns the first node whose decoded name matches, or null.
		/// </summary>
		public static XmlNode? WalkServerNode( XmlNode serverList, string serverName )
		{
			XmlNodeList servers = serverList.SelectNodes( "server" )!;

			if( servers != null )
			{
				foreach( XmlNode server in servers )
				{
					if( nameOf( server ) == serverName )
					{
						return( server );
					}
				}
			}

			return( null );
		}

		public static XmlNode? OpenServerNode( PreferencesStore store, string name )
		{
			XmlNode serverList = OpenServerListNode( store );

			return( WalkServerNode( serverList, name ) );
		}

		/// <summary>
		/// Does not save the store. StoreServerParamsByName saves after writing the parameters into
		/// the node.
		/// </summary>
		public static XmlNode CreateServerNode( PreferencesStore store, string name )
		{
			XmlNode serverList = OpenServerListNode( store );

			XmlNode? result = WalkServerNode( serverList, name );

			if( result == null )
			{
				result = store.Document.CreateElement( "server" );

				XmlAttribute nameAttr = store.Document.CreateAttribute( "name" );

				nameAttr.Value = XmlConvert.EncodeName( name );

				result.Attributes.Append( nameAttr );

				serverList.AppendChild( result );
			}

			return( result );
		}

		/// <summary>
		/// Unlike the list readers, this propagates failures: ConfigNotFound for an empty or
		/// unknown name, ArgumentException for invalid parameters.
		/// </summary>
		public static ServerParams GrabServerParamsByName( string name )
		{
			if( name == "" )
			{
				throw new ConfigNotFound();
			}

			PreferencesStore store = PreferencesManager.OpenStore();

			XmlNode? server = OpenServerNode( store, name );

			if( server == null )
			{
				throw new ConfigNotFound();
			}

			return( GrabServerParams( new PreferencesIO_Read_XML( server ) ) );
		}

		/// <summary>
		/// Creates the node if it is missing, writes the parameters through the XML writer, then
		/// saves.
		/// </summary>
		public static void StoreServerParamsByName( string name, ServerParams value )
		{
			if( name == "" )
			{
				throw new ConfigNotFound();
			}

			PreferencesStore store = PreferencesManager.OpenStore();

			XmlNode server = CreateServerNode( store, name );

			value.Process( new PreferencesIO_Write_XML( store.Document, server ) );

			store.Save();
		}

		/// <summary>
		/// Presets that are unnamed, invalid or fail to read are silently left out.
		/// </summary>
		public static LinkedList<KeyValuePair<string,ServerParams>> GrabAutoConnectEntries()
		{
			LinkedList<KeyValuePair<string,ServerParams>> result = new();

			XmlNode? serverList = OpenServerListNode( PreferencesManager.OpenStore() );

			XmlNodeList? servers = serverList?.SelectNodes( "server" );

			if( servers != null )
			{
				foreach( XmlNode serverNode in servers )
				{
					try
					{
						if( serverNode.Attributes?.GetNamedItem( "name" ) is XmlAttribute nameAttr )
						{
							ServerParams serverParams = GrabServerParams( new PreferencesIO_Read_XML( serverNode ) );

							if( serverParams.autoConnect )
							{
								result.AddLast( new KeyValuePair<string,ServerParams>( XmlConvert.DecodeName( nameAttr.Value ),
																					   serverParams ) );
							}
						}
					}
					catch
					{
					}
				}
			}

			return( result );
		}

		/// <summary>
		/// Uses the default culture-sensitive string.Compare on the decoded names.
		/// </summary>
		private static int autoConnectComparison( KeyValuePair<string,ServerParams> item1, KeyValuePair<string,ServerParams> item2 )
		{
			return( string.Compare( item1.Key, item2.Key ) );
		}

		/// <summary>
		/// A new list is built from a fresh read on each access, sorted by preset name.
		/// </summary>
		static public List< KeyValuePair< string, ServerParams > > AutoConnectSorted
		{
			get
			{
				List< KeyValuePair< string, ServerParams > > result = new( GrabAutoConnectEntries() );
				result.Sort( autoConnectComparison );
				return( result );
			}
		}

		/// <summary>
		/// The full name list is built only when there is at least one subscriber and the caller
		/// did not supply one.
		/// </summary>
		public static void SendNotify( string[]? serverList, object changeOrigin )
		{
			if( Notify != null )
			{
				if( serverList == null )
				{
					serverList = ServerNames().ToArray();
				}

				Notify( serverList, changeOrigin );
			}
		}

		/// <summary>
		/// Reads each valid preset and writes it back into the same node, leaving invalid ones
		/// untouched. Nothing is saved here; saving is left to the owner of store.
		/// </summary>
		public static void RefreshPresets( PreferencesStore store )
		{
			XmlNode? serverList = OpenServerListNode( store );

			XmlNodeList? servers = serverList?.SelectNodes( "server" );

			if( servers != null )
			{
				foreach( XmlNode serverNode in servers )
				{
					try
					{
						GrabServerParams( new PreferencesIO_Read_XML( serverNode ) ).Process( new PreferencesIO_Write_XML( store.Document, serverNode ) );
					}
					catch 
					{
					}
				}
			}
		}
	}

	/// <summary>
	/// Holds the connection through a WeakReference so this source does not keep the connection
	/// alive. Once the connection has been collected, the answers are null and "".
	/// </summary>
	public class AutoCompleteSource : IAutoCompleteSource
	{
		public required WeakReference< ServerConnection > m_connection;
		public string? m_context;

		public LinkedList< string >? GetACStrings()
		{
			if( m_connection.TryGetTarget( out ServerConnection? connection ) )
			{
				// m_context is not required at construction, yet it is passed on with the null
				// check suppressed.
				return( connection.GetACStringsFor( m_context! ) );
			}

			return( null );
		}

		public string GetACChanTypes()
		{
			if( m_connection.TryGetTarget( out ServerConnection? connection ) )
			{
				return( connection.GetACChanTypes() );
			}

			return( "" );
		}
	}
}
