namespace GH_IO;
