// Stand-in for the game's atmosphere data block (set ATMOSPHERE_DATA_SET).
layout (std140, set = ATMOSPHERE_DATA_SET, binding = 0) uniform AtmosphereData { vec4 planetCenterRadius; vec4 topRadiusHeight; } atmosphere;
