/*
 * Runs a WebSocket server that collects browser reports into two static LRU caches with a
 * 30-minute expiry and answers tracker lookups from them. A lookup tries the process-id cache
 * first, then the process-name cache, where several browser names share one key. A cached message
 * is turned into DocumentInfo; with no document type, its URL becomes the document. A two-minute
 * timer calls CleanCache repeatedly. Because the caches are static, constructing another instance
 * replaces them.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp.Server;
using WebSocketSharp;
using System.Timers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
	
	/// <summary>
	/// Maps lowercased process names to their key in the name cache, so "chrome" reads the "msedge"
	/// entry; names not listed are used unchanged.
	/// </summary>
	public static Dictionary<string, string> _mapProcessNames = new()
	{
		{ "msedge", "msedge" },
		{ "brave", "msedge" },
		{ "chrome", "msedge" },
		{ "browser", "msedge" },
		{ "opera", "msedge" }
	};

	/// <summary>
	/// Both caches are assigned only in the constructor, so the static lookups need an instance to
	/// exist first.
	/// </summary>
	public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }= null!;
	public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; } = null!;
	private int _port { get; set; }  = 2048;
	
	private WebSocketServer ws = null!;

	public DocumentSocketServer()
	{
		TimeSpan? expiry = TimeSpan.FromMinutes(30);

		DocumentCacheById = new LruCache<int?, BrowserMessage>(null, expiry);
		
		InitializeTimer();
		
		DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, expiry);

		CleanCache();
		StartServer();
	}

	public static DocumentInfo? GetDocument(string processName, int? processId)
	{
		BrowserMessage? message = GetMessageFromCaches(processName, processId);

		if (message == null)
			return null;
		
		return CreateDocumentInfo(message);
	}

	private static DocumentInfo? CreateDocumentInfo(BrowserMessage message)
	{
		if (message.DocumentType == null)
			return TryGettingDocumentFromUrl(message);

		string documentType = message.DocumentType;
		
		var documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);

		if (documentName == null)
			return null;

		string? groupName = message.DocumentGroup ?? GetGroupName(documentName, documentType);

		return new DocumentInfo
		{
			DocumentGroupName = groupName,
			DocumentName = documentName,
			DocumentType = documentType,
			Title = message.Title
		};
	}

	private static DocumentInfo? TryGettingDocumentFromUrl(BrowserMessage message)
	{
		message.Document = message.Url;
		message.DocumentType = ApplicationDocumentTypes.Url;
		
		return CreateDocumentInfo(message);
	}

	private static string? GetDocumentName(string? document, string? documentType)
	{
		// Only file documents are reparsed as URIs; an unparsable one yields null, which makes
		// CreateDocumentInfo return null.
		if (documentType != ApplicationDocumentTypes.File)
			return document;
		
		var documentUrl = UriParserHelper.TryParse(document);
			
		if (documentUrl == null)
			return null;
			
		return documentUrl.ToString();
	}
	
	private static string? GetGroupName(string documentName, string documentType)
	{
		if (documentType == ApplicationDocumentTypes.Url)
		{
			var documentNameUrl = UriParserHelper.TryParse(documentName);
			
			if (documentNameUrl == null)
				return null;
			return documentNameUrl.Host;
		}

		if (documentType != ApplicationDocumentTypes.Uri)
			return documentName;

		return Path.GetFileName(documentName);
	}

	public static bool? IsPrivate(string processName, int? processId)
	{
		var message = GetMessageFromCaches(processName, processId);
		
		if (message == null)
			return null;
			
		return message.IsPrivate;
	}

	private static BrowserMessage? GetMessageFromCaches(string processName, int? processId)
	{
		var message = DocumentCacheById.GetValueOrDefault(processId);

		if (message == null)
			message = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());
		
		return message;
	}
	
	private void InitializeTimer()
	{
		// Fires every 120000 ms (two minutes), and AutoReset keeps it repeating.
		var timer = new System.Timers.Timer
		{
			AutoReset = true, 
			Interval = 60000 * 2
		};
		
		timer.Elapsed += OnTimedEvent;
		timer.Start();
	}

	private void OnTimedEvent(object? sender, ElapsedEventArgs e)
	{
		CleanCache();
	}
}
