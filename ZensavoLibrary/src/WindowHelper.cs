/*
 * Turns window definitions, loaded once from embedded resources and cached in a static dictionary,
 * into Rhino geometry for placed windows. The overload that takes a definition id converts each
 * drawing of a definition into Rhino objects. The Window overload then scales, rotates and moves
 * those objects to the window's location and direction. The 3D path instead builds a box from the
 * definition width, the resolved height and the sill height, then turns and places it, falling
 * back to the flat drawings when no height is found.
 */
using EvnoLio;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Zensavo
{
    public static class WindowHelper
    {
        /// <summary>
        /// Null until first read through WindowDefinitions and again after ClearWindowDefinitions;
        /// every method here reads it through that property.
        /// </summary>
        private static Dictionary<string, WindowDefinition> _windowDefinitions;

        /// <summary>
        /// 获取默认窗台高度（毫米）
        /// </summary>
        private static double DefaultSillHeight => UnitHelper.GetMmValueInRhinoUnits(900.0);

        /// <summary>
        /// 获取或加载窗户定义
        /// 如果尚未加载，则从嵌入资源中读取
        /// </summary>
        public static Dictionary<string, WindowDefinition> WindowDefinitions
        {
            get
            {
                if (_windowDefinitions == null)
                    _windowDefinitions = EmbeddedResourceHelper.GetWindowDefinitions();

                return _windowDefinitions;
            }
        }


        /// <summary>
        /// 获取指定窗户定义的几何图形
        /// </summary>
        /// <param name="definitionId">窗户定义ID</param>
        /// <returns>该窗户定义的几何图形列表</returns>
        public static List<object> GetWindowGeometry(string definitionId)
        {
            var result = new List<object>();

            // The indexer throws KeyNotFoundException for an unknown id; GetWindow3DGeometry
            // checks ContainsKey before it can fall back to this path.
            foreach (var geometry in WindowDefinitions[definitionId].Drawings)
            {
                // A converter result that is not a List<object> adds nothing for this drawing.
                var geometryObjects = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(geometry.Geometries, true);

                // 处理转换结果
                if (geometryObjects is List<object> objectList)
                {
                    foreach (var obj in objectList)
                    {
                        // 对于曲线类型的geometry，确保添加正确的引用
                        var geometryBase = obj as GeometryBase;
                        if (geometryBase == null && obj is Rhino.Geometry.Polyline polyline)
                        {
                            geometryBase = new PolylineCurve(polyline);
                        }
                        // Objects that are neither GeometryBase nor Polyline are added as null,
                        // and the Window overload drops them.
                        result.Add(geometryBase);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 获取应用变换后的窗户几何图形
        /// </summary>
        /// <param name="window">窗户对象</param>
        /// <returns>变换后的几何图形列表</returns>
        public static List<GeometryBase> GetWindowGeometry(Window window)
        {
            var originalGeometries = GetWindowGeometry(window.DefinitionId);
            var location = new Point3d(window.Location[0], window.Location[1], window.Location[2]);
            var direction = new Vector3d(window.Direction[0], window.Direction[1], window.Direction[2]);

            // A scale of zero is treated as 1, so an unset scale keeps the drawing size; scaling
            // and rotation both pivot at the window location, and the rotation turns the X axis
            // onto the window direction.
            var scaleTransform = Transform.Scale(location, window.Scale == 0 ? 1.0 : window.Scale);
            var rotationTransform = Transform.Rotation(Vector3d.XAxis, direction, location);
            var posTransform = Transform.Translation(location.X, location.Y, location.Z);
            // Rhino applies the right-hand factor of a product first, so the translation acts
            // before the rotation and the scale.
            var transform = scaleTransform * rotationTransform * posTransform;

            var transformedGeometries = new List<GeometryBase>();
            foreach (var geometry in originalGeometries)
            {
                GeometryBase geomCopy = geometry as GeometryBase;
                if (geomCopy == null && geometry is Polyline polyline)
                {
                    geomCopy = new PolylineCurve(polyline);
                }

                // Null entries are skipped, so the result can be shorter than the list of
                // converted objects.
                if (geomCopy != null)
                {
                    geomCopy.Transform(transform);
                    transformedGeometries.Add(geomCopy);
                }
            }

            return transformedGeometries;
        }

        /// <summary>
        /// 获取窗户的3D几何体（带厚度的Box）
        /// </summary>
        /// <param name="window">窗户对象</param>
        /// <returns>窗户的3D几何体列表</returns>
        public static List<GeometryBase> GetWindow3DGeometry(Window window)
        {
            // Without a definition there is no geometry to fall back on, so nothing is returned.
            if (!WindowDefinitions.ContainsKey(window.DefinitionId))
                return new List<GeometryBase>();

            var definition = WindowDefinitions[window.DefinitionId];

            // 获取窗户的有效高度
            var effectiveHeight = GetEffectiveHeight(window);

            // 如果高度无法确定，回退到默认表示
            if (effectiveHeight <= 0)
                return GetWindowGeometry(window);

            // 获取窗户尺寸
            var scale = window.Scale == 0 ? 1.0 : window.Scale;

            // 计算实际尺寸（宽度按比例缩放，厚度按定义宽度的比例计算）
            var actualWidth = definition.Width * scale;
            var extraThickness = 40;
            // Thickness follows the unscaled definition width: a width of 900 gives 40, and the
            // box below spans twice that, from -40 to 40, along X.
            var thickness = definition.Width * extraThickness / 900.0;
            var halfWidth = actualWidth / 2;

            // 根据窗户属性创建带有适当厚度的Box
            var interval1 = new Interval(-thickness, thickness);
            var interval2 = new Interval(-halfWidth, halfWidth);
            var interval3 = new Interval(0, effectiveHeight);
            // In the local frame the box is centred on the origin in X and Y, with Y across the
            // opening and Z rising from 0 to the effective height.
            var box = new Box(Plane.WorldXY, interval1, interval2, interval3);

            // 转换为Brep以获得更好的体积表示
            var windowBrep = box.ToBrep();

            // 获取窗台高度进行位置计算
            var actualSillHeight = GetEffectiveSillHeight(window);
            // The box bottom sits at the window's Z plus the sill height; with a Z of 0 and no
            // sill set, this is the 900 mm default in Rhino units.
            var baseHeight = window.Location[2] + actualSillHeight;

            // 创建位置和方向的变换
            var windowLocation = new Point3d(window.Location[0], window.Location[1], baseHeight);

            // 基于方向向量计算旋转角度
            var angle = Math.Atan2(window.Direction[1], window.Direction[0]);
            // A direction of (0, 1) gives an angle of π/2, turning local X onto world Y; only the
            // X and Y parts of the direction are used.
            var rotationTransform = Transform.Rotation(angle, Vector3d.ZAxis, windowLocation);

            // 创建平移变换
            var translationTransform = Transform.Translation(windowLocation.X, windowLocation.Y, windowLocation.Z);

            // 应用组合变换
            var combinedTransform = rotationTransform * translationTransform;
            windowBrep.Transform(combinedTransform);

            return new List<GeometryBase> { windowBrep };
        }

        /// <summary>
        /// 获取窗户的有效高度，优先使用窗户自身的高度设置，否则使用窗户定义中的默认高度
        /// </summary>
        /// <param name="window">窗户对象</param>
        /// <returns>窗户的有效高度，如果无法确定则返回0</returns>
        public static double GetEffectiveHeight(Window window)
        {
            if (window == null)
                return 0;

            // 优先使用窗户实例的高度设置
            if (window.Height.HasValue)
                return window.Height.Value;

            // 如果窗户没有设置高度，尝试从窗户定义中获取
            if (WindowDefinitions.TryGetValue(window.DefinitionId, out WindowDefinition definition))
            {
                // A definition height of zero or less falls through to 0, which makes the 3D path
                // return the flat drawings.
                var defaultHeight = definition.Height;
                if (defaultHeight > 0)
                    return defaultHeight;
            }

            // 无法确定高度，返回0
            return 0;
        }

        /// <summary>
        /// 获取窗户的有效窗台高度，优先使用窗户自身的设置，否则使用全局设置
        /// </summary>
        /// <param name="window">窗户对象</param>
        /// <returns>窗户的有效窗台高度</returns>
        public static double GetEffectiveSillHeight(Window window)
        {
            // A null window still yields the default sill height, whereas GetEffectiveHeight
            // returns 0 for it.
            if (window == null)
                return DefaultSillHeight;

            // 优先使用窗户实例的窗台高度设置
            return window.SillHeight ?? DefaultSillHeight;
        }

        // 清理缓存的窗户定义
        internal static void ClearWindowDefinitions()
        {
            // The next read of WindowDefinitions reloads the definitions from embedded resources.
            _windowDefinitions = null;
        }
    }
}
