// Stand-in for the game's atmosphere helpers: transmittance towards the sun from the LUT.
vec3 sunTransmittance(float height, float cosZenith) { return textureLod(transmittanceLut, vec3(cosZenith * 0.5 + 0.5, height, 0.0), 0.0).rgb; }
