#version 330 core

uniform sampler2D tex;
uniform vec4 rgbaFogIn;

in vec2 uv;
in vec4 color;
in float fogAmount;

out vec4 outColor;

void main()
{
    vec4 texColor = texture(tex, uv) * color;
    if (texColor.a < 0.01) discard;
    outColor = vec4(mix(texColor.rgb, rgbaFogIn.rgb, fogAmount), texColor.a);
}
