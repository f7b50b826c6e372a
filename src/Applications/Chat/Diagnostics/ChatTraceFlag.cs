namespace Applications.Chat.Diagnostics
{
	/// <summary> A chat trace flag. </summary>

	internal class ChatTraceFlag
	{
	}

	/// <summary> A chat operation trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatOperationTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat status operation trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatStatusOperationTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat authentication settings trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatAuthSettingsTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat operation errors trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatOperationErrorsTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat manifest cache trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatManifestCacheTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat manifest loader trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatManifestLoaderTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat notify verbose trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatNotifyVerboseTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat notify input/output trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatNotifyIOTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat notify raw input/output trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatNotifyRawIOTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat notify events trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatNotifyEventsTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat notify state trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatNotifyStateTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat operation validation trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatOperationValidationTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat show user interface trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatShowUITraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat scm client trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatScmClientTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A wallet manager trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class WalletManagerTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A wallet account verbose trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.WalletManagerTraceFlag"/>
	internal class WalletAccountVerboseTraceFlag : WalletManagerTraceFlag
	{
	}

	/// <summary> A wallet account events trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.WalletManagerTraceFlag"/>
	internal class WalletAccountEventsTraceFlag : WalletManagerTraceFlag
	{
	}

	/// <summary> A wallet account synchronization trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.WalletManagerTraceFlag"/>
	internal class WalletAccountSynchronizationTraceFlag : WalletManagerTraceFlag
	{
	}

	/// <summary> A scheme verbose trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class SchemeVerboseTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A chat post content trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class ChatPostContentTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A wallet manager verbose trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.WalletManagerTraceFlag"/>
	internal class WalletManagerVerboseTraceFlag : WalletManagerTraceFlag
	{
	}

	/// <summary> A wallet manager events trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.WalletManagerTraceFlag"/>
	internal class WalletManagerEventsTraceFlag : WalletManagerTraceFlag
	{
	}

	/// <summary> A wallet validation trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.WalletManagerTraceFlag"/>
	internal class WalletValidationTraceFlag : WalletManagerTraceFlag
	{
	}

	/// <summary> A vx coin trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.ChatTraceFlag"/>
	internal class MibeViaTraceFlag : ChatTraceFlag
	{
	}

	/// <summary> A vx coin account verbose trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.MibeViaTraceFlag"/>
	internal class MibeViaAccountVerboseTraceFlag : MibeViaTraceFlag
	{
	}

	/// <summary> A vx coin account events trace flag. </summary>
	/// <seealso cref="Applications.Chat.Diagnostics.MibeViaTraceFlag"/>
	internal class MibeViaAccountEventsTraceFlag : MibeViaTraceFlag
	{
	}

	/// <summary> A digid client trace flag. </summary>
	public class DigidClientTraceFlag
	{
	}

	/// <summary> A digid client verbose trace flag. </summary>
	public class DigidClientVerboseTraceFlag : DigidClientTraceFlag
	{
	}

	/// <summary> A digid client events trace flag. </summary>
	public class DigidClientEventsTraceFlag : DigidClientTraceFlag
	{
	}
}
