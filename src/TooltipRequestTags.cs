using System;

// Which kinds of tooltip a caller wants; a provider answers only for its own kind.
[Flags]
public enum TooltipRequestTags {
	Normal = 1,
	PipeConnection = 2,
	Pipe = 4,
}
