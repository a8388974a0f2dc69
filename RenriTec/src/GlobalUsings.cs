// Short name the files use for the shared ZENRIREN.XRest namespace.
global using XRest = ZENRIREN.XRest;
