/*
 * Hands the arguments, a back-end factory and a backup to AppHost.Run, and returns its result as
 * the exit code.
 */
using System;
using Bridge.Kit;

namespace Bridge.Games;

internal static class Program
{
  [STAThread]
  static int Main (string[] args) => AppHost.Run (args, () => new BackEnd (), new Backup (), null);
}
