/*
 * Runs the download flow from the command line. It prints every step and progress change, inits
 * with the info URLs under the CDN base and two folders under the save folder, and exits with 1 on
 * InitFail. Otherwise it runs the hot update first when one is needed, queues each further
 * argument as a runtime download, and waits for the background download to finish.
 */
using System;
using System.Threading;
using JGGame;

// Plays the game's part: Example <cdn base url> <save folder> [resource names...]
static class Program
{
    /// <summary>
    /// Polls on the calling thread every 20 ms with no time limit, so a step that is never reached
    /// keeps it waiting.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        while (!done())
            Thread.Sleep(20);
    }

    static int Main(string[] args)
    {
        string cdn = args[0].TrimEnd('/'), save = args[1];
        YGame game = YGame.Inst;
        game.RegStepChangeEvent(step => Console.WriteLine("step: " + step), true);
        game.RegProgressChangeEvent(p => Console.WriteLine("progress: " + p.ToString("0.00")), true);
        game.RegProgressChangeEvent((p, done, all) => Console.WriteLine("update progress: {0:0.00} {1}/{2} bytes", p, done, all), true);

        game.Init(cdn + "/updateInfo.json", save + "/update", cdn + "/pkgInfo.json", save + "/res");
        WaitFor(() => game.GetStep() == JG_STEP.NeeUpdateRes || game.GetStep() == JG_STEP.DoNotUpdateRes || game.GetStep() == JG_STEP.InitFail);
        if (game.GetStep() == JG_STEP.InitFail)
            return 1;

        game.StartTask();
        if (game.GetStep() == JG_STEP.NeeUpdateRes)
        {
            game.StartUpdateResDL();
            WaitFor(() => game.GetStep() == JG_STEP.ResUpdateSuccess);
        }

        for (int i = 2; i < args.Length; i++)
        {
            string name = args[i];
            // name is declared inside the loop body, so each callback prints its own resource
            // name.
            game.RuntimeDL(name, ok => Console.WriteLine("RuntimeDL {0}: {1}", name, ok));
        }

        game.StartBgDL();
        WaitFor(() => game.IsFinish);
        Console.WriteLine("resource version: " + game.CurrentResVersion);
        return 0;
    }
}
