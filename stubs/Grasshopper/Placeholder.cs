namespace Grasshopper;
