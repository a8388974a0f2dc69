// Short names the files use for the shared model namespaces.
global using XRest = ZENRIREN.XRest;
global using RestfulApi = PriveRa;
