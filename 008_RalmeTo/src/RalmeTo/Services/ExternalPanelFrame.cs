namespace RalmeTo.Services;

// SHELL (issue 18): the renderer builds (pixels, FullFront, side, Active:); the encoder reads Pixels and Powered.
internal readonly record struct ExternalPanelFrame;
