namespace BrivoZo
{
	/// <summary>
	/// The fault a process raises (Process.RaiseError). None, NoError, ErrorNone and Normal are the
	/// same value 0, no error, so ClearError and the "is an error raised" tests agree.
	/// </summary>
	public enum ErrorCode
	{
		None = 0,
		NoError = 0,
		ErrorNone = 0,
		Normal = 0,
		IllegalQuantity,
		NullObject,
		Denied,
		FileNotFound,
		StreamNotOpen,
		KeyNotFound,
		OutOfMemory,
		ItemNotFound,
		StackOverflow,
		IllegalType,
		InternalError,
		FileInUse,
		BadContextSwitch,
		EventNotRegistered,
		EventNotSubscribed,
		EventAlreadyRegistered,
		EventAlreadySubscribed,
		StreamOpen,
		NotEnumerable,
		NotInitializable,
		NotDimensioned,
		DuplicateKey,
		DuplicateItem,
		DivisionByZero,
		BadSubscript,
		InUse,
		DirectoryNotFound,
		BadFileFormat,
		Timeout,
		CollectionChanged,
		BadSQL
	}
}
