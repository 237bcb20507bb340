// Replacement for the PriroTia app's message library (ConnectorLib.JSON), which no registry serves:
// the request, response and game-state messages that travel between the app and the mod as JSON
// text, with the members the mod and the app stand-in call.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ConnectorLib.JSON
{
	/// <summary>How a request ended, or where a timed effect stands.</summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum EffectStatus
	{
		Success,
		Unavailable,
		Retry,
		Finished
	}

	/// <summary>The state of the game as reported to the app.</summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum GameState
	{
		PLAYING,
		OTHER,
		TUTORIAL,
		PAUSED,
		LOADING,
		UNFOCUSED,
		ERROR
	}

	/// <summary>Who paid for an effect.</summary>
	public class Viewer
	{
		public string name;
	}

	/// <summary>An effect bought by a viewer, sent by the app.</summary>
	public class EffectRequest
	{
		public uint   id;
		public string code;
		public Viewer viewer;

		/// <summary>The viewer's name, or the fallback when the request carries none.</summary>
		public string GetViewerDisplayName(string fallback) =>
			string.IsNullOrEmpty(viewer?.name) ? fallback : viewer.name;
	}

	/// <summary>The mod's answer to one request.</summary>
	public class EffectResponse
	{
		public uint         id;
		public EffectStatus status;
		public string       message;

		/// <summary>Milliseconds left of a timed effect; absent for instant ones.</summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public long? timeRemaining;

		public EffectResponse(uint id, EffectStatus status = EffectStatus.Success, string message = null)
		{
			this.id      = id;
			this.status  = status;
			this.message = message;
		}

		public static EffectResponse Finished(uint id, string message = null)    => new EffectResponse(id, EffectStatus.Finished, message);
		public static EffectResponse Retry(uint id, string message = null)       => new EffectResponse(id, EffectStatus.Retry, message);
		public static EffectResponse Unavailable(uint id, string message = null) => new EffectResponse(id, EffectStatus.Unavailable, message);
	}

	/// <summary>A game state report, sent by the mod.</summary>
	public class GameUpdate
	{
		public string    type = "gameUpdate";
		public GameState state;
		public string    message;

		public GameUpdate(GameState state, string message = null)
		{
			this.state   = state;
			this.message = message;
		}
	}
}
