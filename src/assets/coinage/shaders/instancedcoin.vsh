#version 330 core

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 colorIn;
layout(location = 4) in vec4 lightRgbaIn;
layout(location = 5) in vec3 instancePositionIn;
layout(location = 6) in vec2 instanceSinCosIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 blockCamPos;
uniform vec3 rgbaAmbientIn;
uniform float fogMinIn;
uniform float fogDensityIn;

out vec2 uv;
out vec4 color;
out float fogAmount;

void main()
{
    float s = instanceSinCosIn.x;
    float c = instanceSinCosIn.y;
    vec3 p = vec3(c * vertexPositionIn.x + s * vertexPositionIn.z, vertexPositionIn.y, c * vertexPositionIn.z - s * vertexPositionIn.x);
    vec4 worldPos = vec4(blockCamPos + instancePositionIn + p, 1.0);
    vec4 cameraPos = modelViewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;

    uv = uvIn;
    color = colorIn * vec4(max(lightRgbaIn.rgb, vec3(lightRgbaIn.a)) + rgbaAmbientIn, 1.0);
    fogAmount = clamp(fogMinIn + 1.0 - 1.0 / exp(length(cameraPos.xyz) * fogDensityIn), 0.0, 1.0);
}
