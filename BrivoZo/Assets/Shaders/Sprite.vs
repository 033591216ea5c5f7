#version 120

// Sprite vertex shader: position through the fixed-function matrices; texture coordinate and
// colour (the ink) passed on to the fragment shader.
void main()
{
    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
    gl_TexCoord[0] = gl_TextureMatrix[0] * gl_MultiTexCoord0;
    gl_FrontColor = gl_Color;
}
