// Stand-in for the workbench 产品查找工作台.exe, another program: writes the arguments it was
// started with, one per line, to started.txt in its working folder, and does nothing else.
static class Workbench
{
    static void Main(string[] args) { System.IO.File.WriteAllLines("started.txt", args); }
}
