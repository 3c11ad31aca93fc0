// Usings every component file relies on: some name DataTree and WorkerInstance without their own
// using, and some name SDK types as Api.X, the alias the Zensavo library uses for EvnoLio.
global using Grasshopper;
global using GrasshopperAsyncComponent;
global using Api = EvnoLio;
