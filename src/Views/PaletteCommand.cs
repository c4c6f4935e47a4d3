/*
 * Declares a palette entry: display texts plus the action it runs.
 */
using System;

namespace NeuroGit.Views;

public record PaletteCommand(string Icon, string Name, string Shortcut, string Category, Action Execute);
