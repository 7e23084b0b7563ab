/*
 * Shows a row of 3D letter cubes and rolls chosen cubes forward to reveal their letters. Each cube
 * is a Viewport3D. Its front and top faces are painted by VisualBrushes of hidden Border and
 * TextBlock elements, and its other faces use plain diffuse materials. Colour follows the vowel or
 * consonant flag. SetWordCubesAsync rebuilds the row when the cube count changes and otherwise
 * restyles the cubes in place. A roll turns a cube 90° about X so the top face, carrying the
 * letter, comes to the front. It then copies the letter to the front text and snaps the angle back
 * to 0, so the cube looks unchanged but is ready to roll again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views
{
    public partial class PhonicsCubeBoard : UserControl
    {
        /// <summary>
        /// Keeps the elements of one cube that a later word or roll must change. Letter is what the
        /// front shows after a roll.
        /// </summary>
        private sealed class CubeParts
        {
            public required Grid Root { get; init; }
            public required TextBlock FrontText { get; init; }
            public required TextBlock TopText { get; init; }
            public required Border FrontFace { get; init; }
            public required Border TopFace { get; init; }
            public required List<DiffuseMaterial> SolidMaterials { get; init; }
            public required AxisAngleRotation3D Rotation { get; init; }
            public string Letter { get; set; } = "";
        }

        private const int RollMs = 500;
        /// <summary>
        /// Used only between sequential rolls.
        /// </summary>
        private const int GapBetweenRollsMs = 300;
        private const double CubePx = 300;
        /// <summary>
        /// Each side is negative, so neighbouring 300 px cells overlap by 26 px.
        /// </summary>
        private const double CubeSideMargin = -13;

        private const string FrontPositions = "-0.5,0.5,0.5 0.5,0.5,0.5 0.5,-0.5,0.5 -0.5,-0.5,0.5";
        /// <summary>
        /// Top corners run from back to front. After a +90° roll the back edge becomes the top edge
        /// of the front, so the text ends up upright.
        /// </summary>
        private const string TopPositions = "-0.5,0.5,-0.5 0.5,0.5,-0.5 0.5,0.5,0.5 -0.5,0.5,0.5";
        private const string BackPositions = "0.5,0.5,-0.5 -0.5,0.5,-0.5 -0.5,-0.5,-0.5 0.5,-0.5,-0.5";
        private const string BottomPositions = "-0.5,-0.5,0.5 0.5,-0.5,0.5 0.5,-0.5,-0.5 -0.5,-0.5,-0.5";

        /// <summary>
        /// Index i matches spec i, the roll index i and the i-th child of CubesPanel.
        /// </summary>
        private readonly List<CubeParts> _cubes = new();

        public PhonicsCubeBoard()
        {
            InitializeComponent();
        }

        public Task SetWordCubesAsync(IReadOnlyList<PhonicsCubeSpec> specs)
        {
            // A different count rebuilds the whole row. The same count keeps the existing
            // Viewport3D objects and only restyles them. Both paths finish synchronously.
            if (_cubes.Count != specs.Count)
            {
                CubesPanel.Children.Clear();
                _cubes.Clear();

                foreach (var spec in specs)
                {
                    var cube = CreateCube(spec);
                    _cubes.Add(cube);
                    CubesPanel.Children.Add(cube.Root);
                }

                return Task.CompletedTask;
            }

            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                var cube = _cubes[i];
                var brush = CubeBrush(spec.IsVowel);
                cube.Letter = spec.Letter;
                cube.TopText.Text = spec.Letter;
                cube.FrontFace.Background = brush;
                cube.TopFace.Background = brush;
                foreach (var m in cube.SolidMaterials)
                    m.Brush = brush;

                // An unrevealed cube takes the spec's front text, as a fresh build does, so the
                // letters the last word's roll showed do not stay on its front.
                if (spec.IsRevealed)
                    cube.FrontText.Text = spec.Letter;
                else
                    cube.FrontText.Text = spec.FrontText;
            }

            return Task.CompletedTask;
        }

        public async Task RollCubesAsync(IReadOnlyList<int> indices, bool simultaneous)
        {
            if (simultaneous)
            {
                // Simultaneous rolls all end after about 500 ms. Sequential ones take n×500 +
                // (n−1)×300 ms, for example 2100 ms for three cubes.
                await Task.WhenAll(indices.Select(RollOneAsync));
                return;
            }

            for (var i = 0; i < indices.Count; i++)
            {
                await RollOneAsync(indices[i]);
                if (i < indices.Count - 1)
                    await Task.Delay(GapBetweenRollsMs);
            }
        }

        private async Task RollOneAsync(int index)
        {
            // An index outside the row is ignored rather than thrown.
            if (index < 0 || index >= _cubes.Count)
                return;

            var cube = _cubes[index];
            await AnimateRollAsync(cube.Rotation);
            cube.FrontText.Text = cube.Letter;
            cube.TopText.Text = "";
            // The completed animation holds its 90° value over the local one, so it must be
            // removed before setting Angle to 0 has any visible effect.
            cube.Rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
            cube.Rotation.Angle = 0;
        }

        private static Task AnimateRollAsync(AxisAngleRotation3D rotation)
        {
            // The task finishes when the animation's Completed event fires. TrySetResult makes a
            // repeated completion harmless.
            var tcs = new TaskCompletionSource();

            var anim = new DoubleAnimation(0, 90, TimeSpan.FromMilliseconds(RollMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            anim.Completed += (_, _) => tcs.TrySetResult();
            rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, anim);

            return tcs.Task;
        }

        private Brush CubeBrush(bool isVowel) =>
            (Brush)FindResource(isVowel ? "PhWcVowelBg" : "PhWcConsBg");

        /// <summary>
        /// Builds one cube from the spec: a hidden host holds the face sources, then the 3D model,
        /// the camera and the sized Grid follow.
        /// </summary>
        private CubeParts CreateCube(PhonicsCubeSpec spec)
        {
            var bg = CubeBrush(spec.IsVowel);
            var frontBorder = CreateFaceSource(spec.FrontText, bg, out var frontText);
            var topBorder = CreateFaceSource(spec.Letter, bg, out var topText);

            // Keeps the face Borders in the visual tree so they are laid out for the
            // VisualBrushes, while nothing of them shows or takes clicks.
            var host = new Canvas
            {
                Width = 0,
                Height = 0,
                Opacity = 0,
                IsHitTestVisible = false
            };
            host.Children.Add(frontBorder);
            host.Children.Add(topBorder);

            // These three side materials share the brush and are kept so a new word can recolour
            // them.
            var solid = new List<DiffuseMaterial>
            {
                new(bg),
                new(bg),
                new(bg)
            };

            var group = new Model3DGroup();
            // White ambient light shows the diffuse brushes in their own colours, with no shading.
            group.Children.Add(new AmbientLight(Colors.White));
            // The triangle orders wind counter-clockwise when seen from outside, so each face
            // points away from the cube's centre. The top face's corners are listed in a different
            // order, so it uses different indices.
            group.Children.Add(CreateFace(FrontPositions, "0 3 2 0 2 1", new DiffuseMaterial
            {
                Brush = new VisualBrush(frontBorder)
            }));
            group.Children.Add(CreateFace(TopPositions, "0 2 1 0 3 2", new DiffuseMaterial
            {
                Brush = new VisualBrush(topBorder)
            }));
            group.Children.Add(CreateFace("0.5,0.5,0.5 0.5,0.5,-0.5 0.5,-0.5,-0.5 0.5,-0.5,0.5", "0 3 2 0 2 1", solid[0]));
            group.Children.Add(CreateFace(BackPositions, "0 3 2 0 2 1", solid[1]));
            group.Children.Add(CreateFace(BottomPositions, "0 3 2 0 2 1", solid[2]));

            // The X axis turns the top face toward the camera for positive angles.
            var rotation = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
            var cubeVisual = new ModelVisual3D
            {
                Content = group,
                Transform = new RotateTransform3D(rotation)
            };

            // The camera sits at z 2.45 and looks toward the origin with a 32° field of view,
            // framing the unit cube inside the 300 px cell.
            var viewport = new Viewport3D
            {
                Camera = new PerspectiveCamera(
                    new Point3D(0, 0, 2.45),
                    new Vector3D(0, 0, -1),
                    new Vector3D(0, 1, 0),
                    32)
            };
            viewport.Children.Add(cubeVisual);

            var grid = new Grid
            {
                Width = CubePx,
                Height = CubePx,
                Margin = new Thickness(CubeSideMargin, 0, CubeSideMargin, 0)
            };
            grid.Children.Add(host);
            grid.Children.Add(viewport);

            return new CubeParts
            {
                Root = grid,
                FrontText = frontText,
                TopText = topText,
                FrontFace = frontBorder,
                TopFace = topBorder,
                SolidMaterials = solid,
                Rotation = rotation,
                Letter = spec.Letter
            };
        }

        /// <summary>
        /// Makes a 360 px square face whose 270 px letter is centred. The VisualBrush scales it
        /// onto the unit face.
        /// </summary>
        private Border CreateFaceSource(string text, Brush bg, out TextBlock textBlock)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontFamily = (FontFamily)FindResource("PhWcCubeFont"),
                FontSize = 270,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            textBlock = tb;

            return new Border
            {
                Width = 360,
                Height = 360,
                Background = bg,
                BorderBrush = (Brush)FindResource("PhWcCubeLine"),
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Child = tb
            };
        }

        /// <summary>
        /// The texture coordinates pin the brush's top-left corner to the first position. Each
        /// positions string therefore lists the corners in the order top-left, top-right,
        /// bottom-right, bottom-left as seen from outside.
        /// </summary>
        private static GeometryModel3D CreateFace(string positions, string triangles, Material material)
        {
            var mesh = new MeshGeometry3D
            {
                Positions = Point3DCollection.Parse(positions),
                TextureCoordinates = PointCollection.Parse("0,0 1,0 1,1 0,1"),
                TriangleIndices = Int32Collection.Parse(triangles)
            };

            return new GeometryModel3D
            {
                Geometry = mesh,
                Material = material
            };
        }
    }
}
