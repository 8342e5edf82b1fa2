/*
 * Stand-in for the desktop application that brand-launcher.exe starts; the real one is not part of
 * this project. It prints the folder it was started in and exits.
 */
using System;

class DesktopApp {
    static void Main() {
        Console.WriteLine("started in " + Environment.CurrentDirectory);
    }
}
