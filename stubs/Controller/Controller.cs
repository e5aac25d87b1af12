// Stand-in for the controller, another program of this product (PelnetecController.exe and
// PelnetecBrowser.exe in Controller.zip): the real one shows and controls the remote screens; this one
// only exits.
static class Controller {
    static void Main() { }
}
