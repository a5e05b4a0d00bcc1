/*
 * Defines event arguments that carry no data beyond EventArgs.
 */
using System;

internal class EmptyEventArgs : EventArgs {}
